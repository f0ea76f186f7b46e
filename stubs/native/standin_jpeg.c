/*
 * Stand-in, not the maker's code: the generated picture of the simulated device (standin.h) as a
 * grayscale JPEG (libjpeg), for devices asked for JPEG when no STANDIN_IMAGE file is in view.
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <jpeglib.h>

unsigned char *standin_jpeg(int *len)
{
    struct jpeg_compress_struct cinfo;
    struct jpeg_error_mgr jerr;
    unsigned char *out = NULL, *copy;
    unsigned long size = 0;
    int w, h, n;
    unsigned char *pixels;
    JSAMPROW row;

    standin_image_size(&w, &h);
    pixels = standin_raw_pixels(&n);
    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, &out, &size);
    cinfo.image_width = w;
    cinfo.image_height = h;
    cinfo.input_components = 1;
    cinfo.in_color_space = JCS_GRAYSCALE;
    jpeg_set_defaults(&cinfo);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < cinfo.image_height)
    {
        row = pixels + (size_t)cinfo.next_scanline * w;
        jpeg_write_scanlines(&cinfo, &row, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    free(pixels);
    /* Copied into malloc'd memory, as the other pictures are, for the caller to free. */
    copy = malloc(size);
    memcpy(copy, out, size);
    free(out);
    *len = (int)size;
    return copy;
}
