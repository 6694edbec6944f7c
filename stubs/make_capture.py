#!/usr/bin/env python3
"""Makes a FenviVo capture file (.lsm) from images, in the format written at the top of
FenviVo.Grabber/src/CaptureFileReader.cs: int32 frame rate, int32 frames count, then per frame
a codec byte (eFrameFormat: jpeg 0, png 1, bmp 2, pcm 4), an int32 length and the data
(little-endian).

  python3 stubs/make_capture.py OUT.lsm FPS IMAGE... [--pcm BYTES]
  python3 stubs/make_capture.py OUT.lsm FPS --bars N [--pcm BYTES]

IMAGE: .jpg/.jpeg, .png or .bmp files, one frame each, in the order given. --bars N makes N
320x240 bitmaps of a bar that moves one step a frame, instead of reading images. --pcm BYTES puts
a pcm frame of BYTES bytes (a 440 Hz tone, 8 kHz 16-bit mono) after each image.
"""
import math, struct, sys

CODECS = {"jpg": 0, "jpeg": 0, "png": 1, "bmp": 2}
PCM = 4

def bar_bitmap(step, width=320, height=240):
    row = bytearray()
    for x in range(width):
        row += b"\x20\x20\xe0" if (x // 20) == step % (width // 20) else b"\xe0\xe0\xe0"
    pixels = bytes(row) * height
    header = struct.pack("<2sIHHI", b"BM", 54 + len(pixels), 0, 0, 54)
    info = struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, len(pixels), 2835, 2835, 0, 0)
    return header + info + pixels

def tone(length, start):
    return b"".join(struct.pack("<h", int(8000 * math.sin(2 * math.pi * 440 * (start + i) / 8000)))
                    for i in range(length // 2))

def main(argv):
    if len(argv) < 3:
        print(__doc__)
        return 2
    out, fps, rest = argv[0], int(argv[1]), argv[2:]
    pcm = 0
    if "--pcm" in rest:
        i = rest.index("--pcm")
        pcm = int(rest[i + 1])
        del rest[i:i + 2]
    if rest[0] == "--bars":
        images = [(CODECS["bmp"], bar_bitmap(i)) for i in range(int(rest[1]))]
    else:
        images = []
        for name in rest:
            with open(name, "rb") as f:
                images.append((CODECS[name.rsplit(".", 1)[-1].lower()], f.read()))
    frames = []
    for n, image in enumerate(images):
        frames.append(image)
        if pcm:
            frames.append((PCM, tone(pcm, n * pcm // 2)))
    with open(out, "wb") as f:
        f.write(struct.pack("<ii", fps, len(frames)))
        for codec, data in frames:
            f.write(struct.pack("<Bi", codec, len(data)) + data)
    print("%s: %d frames (%d images) at %d fps" % (out, len(frames), len(images), fps))
    return 0

if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
