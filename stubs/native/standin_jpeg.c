/*
 * Stand-in, not the maker's code: the generated picture of the simulated device (standin.h) as a
 * grayscale baseline JPEG, for devices asked for JPEG when no STANDIN_IMAGE file is in view. Each
 * 8x8 block keeps only its mean (DC coefficient), so the picture decodes as a blocky copy of the
 * generated one.
 */
#include "standin.h"

#include <stdlib.h>
#include <string.h>

typedef struct { unsigned char *p; int len, bits, nBits; } Out;

static void byte_out(Out *o, int b) { o->p[o->len++] = (unsigned char)b; }

static void bits_out(Out *o, int value, int n)
{
    while (n-- > 0)
    {
        o->bits = (o->bits << 1) | ((value >> n) & 1);
        if (++o->nBits == 8)
        {
            byte_out(o, o->bits);
            if (o->bits == 0xFF)
                byte_out(o, 0);
            o->bits = o->nBits = 0;
        }
    }
}

static void block_out(Out *o, const unsigned char *data, int n)
{
    memcpy(o->p + o->len, data, n);
    o->len += n;
}

unsigned char *standin_jpeg(int *len)
{
    /* Code lengths of the DC categories 0..11 (the usual luminance DC table). */
    static const unsigned char dcBits[16] = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
    int w, h, n, bx, by, x, y, code = 0, length, i, k, prev = 0;
    int dcCode[12], dcLen[12];
    unsigned char *pixels, head[64];
    Out o;

    standin_image_size(&w, &h);
    pixels = standin_raw_pixels(&n);
    o.p = malloc(1024 + (size_t)((w + 7) / 8) * ((h + 7) / 8) * 6);
    o.len = o.bits = o.nBits = 0;
    for (length = 1, k = 0; length <= 16; length++, code <<= 1)
        for (i = 0; i < dcBits[length - 1]; i++, k++, code++)
        {
            dcCode[k] = code;
            dcLen[k] = length;
        }

    block_out(&o, (const unsigned char *)"\xFF\xD8\xFF\xE0\x00\x10JFIF\x00\x01\x01\x00\x00\x01\x00\x01\x00\x00", 20);
    block_out(&o, (const unsigned char *)"\xFF\xDB\x00\x43\x00", 5);
    for (i = 0; i < 64; i++)
        byte_out(&o, 8);
    memcpy(head, "\xFF\xC0\x00\x0B\x08", 5);
    head[5] = h >> 8; head[6] = h & 0xFF; head[7] = w >> 8; head[8] = w & 0xFF;
    memcpy(head + 9, "\x01\x01\x11\x00", 4);
    block_out(&o, head, 13);
    block_out(&o, (const unsigned char *)"\xFF\xC4\x00\x1F\x00", 5);
    block_out(&o, dcBits, 16);
    for (i = 0; i < 12; i++)
        byte_out(&o, i);
    /* AC table: the end-of-block code only, "0". */
    block_out(&o, (const unsigned char *)"\xFF\xC4\x00\x14\x10\x01\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00\x00", 22);
    block_out(&o, (const unsigned char *)"\xFF\xDA\x00\x08\x01\x01\x00\x00\x3F\x00", 10);

    for (by = 0; by < h; by += 8)
        for (bx = 0; bx < w; bx += 8)
        {
            int sum = 0, dc, diff, mag, cat = 0;
            for (y = by; y < by + 8; y++)
                for (x = bx; x < bx + 8; x++)
                    sum += pixels[(y < h ? y : h - 1) * w + (x < w ? x : w - 1)] - 128;
            dc = sum >= 0 ? (sum + 32) / 64 : -((-sum + 32) / 64);
            diff = dc - prev;
            prev = dc;
            for (mag = diff < 0 ? -diff : diff; mag > 0; mag >>= 1)
                cat++;
            bits_out(&o, dcCode[cat], dcLen[cat]);
            bits_out(&o, diff < 0 ? diff + (1 << cat) - 1 : diff, cat);
            bits_out(&o, 0, 1);
        }
    if (o.nBits > 0)
        bits_out(&o, 0x7F, 8 - o.nBits);
    byte_out(&o, 0xFF);
    byte_out(&o, 0xD9);
    free(pixels);
    *len = o.len;
    return o.p;
}
