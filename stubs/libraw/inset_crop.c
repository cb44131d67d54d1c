/*
 * STAND-IN, not part of LibRaw: LibRaw 0.21's entry point libraw_adjust_to_raw_inset_crop for
 * Debian's LibRaw 0.20 (libraw-dev), which lacks it. Built into a libraw_r.so that links
 * Debian's libraw_r.so.20, so every other libraw_* entry point is the real library, found by
 * dlsym through this object's DT_NEEDED dependency. Written from its caller (RawNative.Decode)
 * and the 0.20 headers only; remove it once the system LibRaw is 0.21 or later.
 */
#include <errno.h>
#include <libraw/libraw.h>

/* The colour of visible pixel (row, col) in LibRaw's 32-bit Bayer code: 2 bits per cell of an
   8-row by 2-column tile (the FC macro of LibRaw). */
static unsigned bayer_color(unsigned filters, int row, int col)
{
    return filters >> ((((row << 1) & 14) | (col & 1)) << 1) & 3;
}

/* mask bit 0: use sizes.raw_inset_crop (the camera's default crop) as the visible area when it
   lies inside the raw frame and keeps at least maxCrop of the visible width and height.
   Returns 0 on success and when nothing applies, a LibRaw error code otherwise. */
DllDef int libraw_adjust_to_raw_inset_crop(libraw_data_t *raw, unsigned mask, float maxCrop)
{
    if (!raw) return EINVAL;
    /* Sizes are known after open; once unpacked, LibRaw has copied them for processing. */
    if (!(raw->progress_flags & LIBRAW_PROGRESS_IDENTIFY) || (raw->progress_flags & LIBRAW_PROGRESS_LOAD_RAW))
        return LIBRAW_OUT_OF_ORDER_CALL;
    if (!(mask & 1)) return 0;
    libraw_image_sizes_t *s = &raw->sizes;
    const libraw_raw_inset_crop_t *c = &s->raw_inset_crop;
    if (c->cwidth == 0 || c->cheight == 0 || s->width == 0 || s->height == 0) return 0;
    if ((unsigned)c->cleft + c->cwidth > s->raw_width || (unsigned)c->ctop + c->cheight > s->raw_height) return 0;
    /* A NaN maxCrop fails both comparisons, so nothing is cropped. */
    if (!(c->cwidth >= maxCrop * s->width && c->cheight >= maxCrop * s->height)) return 0;

    /* LibRaw's colour codes count from the visible origin, so moving it by an odd number of
       pixels must shift the CFA pattern with it. Code 1 (Leaf) already counts from the raw
       origin; 0 is not a mosaic. */
    int dy = (int)c->ctop - s->top_margin, dx = (int)c->cleft - s->left_margin;
    unsigned filters = raw->idata.filters;
    if (filters > 1000)
    {
        unsigned shifted = 0;
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 2; col++)
                shifted |= bayer_color(filters, row + (dy & 7), col + (dx & 1)) << ((row * 2 + col) * 2);
        raw->idata.filters = shifted;
    }
    else if (filters == 9)
    {
        char xtrans[6][6];
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 6; col++)
                xtrans[row][col] = raw->idata.xtrans[((row + dy) % 6 + 6) % 6][((col + dx) % 6 + 6) % 6];
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 6; col++) raw->idata.xtrans[row][col] = xtrans[row][col];
    }

    /* Half-size (shrunk) decoding keeps its ratio between visible and image sizes. */
    int shrink = s->iwidth < s->width;
    s->left_margin = c->cleft;
    s->top_margin = c->ctop;
    s->width = c->cwidth;
    s->height = c->cheight;
    s->iwidth = (s->width + shrink) >> shrink;
    s->iheight = (s->height + shrink) >> shrink;
    return 0;
}
