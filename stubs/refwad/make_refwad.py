# Stand-in for the main data file doom2d.wad: a reference WAD of blank art under the names in names.txt.
# Usage: python3 make_refwad.py [out.wad] [names.txt]  (defaults: build/refwad.wad of the repository, names.txt here).
# The game's `--genwad` reads the sprite names and sizes and the DS* sound names from it and draws the full set:
#   mono build/ralmenex.exe -data build/refwad.wad --genwad 1 build/Data/doom2d.wad
import os
import struct
import sys


def letters(spec):
    # "A-N" is a range of frame letters (any characters, e.g. "A-]"), anything else a plain list.
    if len(spec) == 3 and spec[1] == '-':
        return [chr(c) for c in range(ord(spec[0]), ord(spec[2]) + 1)]
    return list(spec)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    out = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, '..', '..', 'build', 'refwad.wad')
    listing = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, 'names.txt')
    sprites, sounds = [], []
    with open(listing) as f:
        for line in f:
            words = line.split('#')[0].split()
            if not words:
                continue
            if words[0] == 'sprite':
                w, h = int(words[3]), int(words[4])
                for c in letters(words[2]):
                    # PPPP<F>0 serves every direction; with "12", PPPP<F>1<F>2 (direction 2 drawn mirrored).
                    name = words[1] + c + ('1' + c + '2' if words[5:] == ['12'] else '0')
                    # VGA image lump: ushort w, h; short hot spot x, y; w*h pixels (0 = transparent).
                    sprites.append((name, struct.pack('<HHhh', w, h, w // 2, h - 1) + bytes(w * h)))
            elif words[0] == 'sound':
                # DMI sample: ushort length, rate, loop start, loop length; one silent sample.
                sounds += [('DS' + s, struct.pack('<HHHH', 1, 11025, 0, 0) + b'\0') for s in words[1:]]

    lumps = [('PLAYPAL', bytes(i // 4 for i in range(256) for _ in range(3))),   # grey ramp, 6-bit
             ('COLORMAP', bytes(range(256)) * 12),                                # 12 identity rows
             ('MIXMAP', bytes(range(256)) * 256)]                                 # 256x256 mix table
    lumps += [('D_START', b'')] + sounds + [('D_END', b''), ('M_START', b''), ('M_END', b'')]
    lumps += [('S_START', b'')] + sprites + [('S_END', b'')]

    body, directory, offset = bytearray(), bytearray(), 12
    for name, data in lumps:
        directory += struct.pack('<ii', offset + len(body), len(data)) + name.encode('latin-1')[:8].ljust(8, b'\0')
        body += data
    os.makedirs(os.path.dirname(os.path.abspath(out)), exist_ok=True)
    with open(out, 'wb') as f:
        f.write(b'IWAD' + struct.pack('<ii', len(lumps), 12 + len(body)) + body + directory)
    print('%s: %d lumps, %d sprites, %d sounds' % (out, len(lumps), len(sprites), len(sounds)))


if __name__ == '__main__':
    main()
