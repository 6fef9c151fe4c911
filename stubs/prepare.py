"""Stand-in for the studio's prepare script: the check of computing on the graphics card (--probe)
and the download of the image model. There is no graphics card and no model here, so the probe
computes on the CPU and the download writes a small generated model file under $HF_HOME."""
import hashlib
import os
import sys
import time

CHUNKS, CHUNK_SIZE, PAUSE = 30, 64 * 1024, 0.1


def probe():
    # A small matrix product, the kind of work the engine hands to the card.
    a = [[1, 2], [3, 4]]
    product = [[sum(a[i][k] * a[k][j] for k in range(2)) for j in range(2)] for i in range(2)]
    if product != [[7, 10], [15, 22]]:
        sys.exit("Check failed: wrong result " + str(product))
    print("Computing checked on device: cpu (stand-in for the graphics card)")


def checks_out(model, expected):
    """Whether the model's SHA-256 is the digest written beside it."""
    with open(model, "rb") as file, open(expected) as digest:
        return hashlib.sha256(file.read()).hexdigest() == digest.read().strip()


def download():
    folder = os.path.join(os.environ["HF_HOME"], "model")
    model, expected = os.path.join(folder, "model.bin"), os.path.join(folder, "model.bin.sha256")
    if os.path.exists(model) and os.path.exists(expected) and checks_out(model, expected):
        print("Model already there and checked: " + model)
        return
    os.makedirs(folder, exist_ok=True)
    total = hashlib.sha256()
    with open(model + ".part", "wb") as file:
        for index in range(CHUNKS):
            chunk = hashlib.sha512(b"model chunk %d" % index).digest() * (CHUNK_SIZE // 64)
            file.write(chunk)
            total.update(chunk)
            print("Downloaded %d of %d parts" % (index + 1, CHUNKS))
            time.sleep(PAUSE)
    with open(expected, "w") as file:
        file.write(total.hexdigest() + "\n")
    os.replace(model + ".part", model)
    if not checks_out(model, expected):
        sys.exit("Model check failed: SHA-256 mismatch")
    print("Model downloaded and checked: " + model)


if __name__ == "__main__":
    if "--probe" in sys.argv[1:]:
        probe()
    else:
        download()
