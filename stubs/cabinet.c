/* Stand-in for Windows' cabinet.dll (the compression API), which these machines lack.
 * Exports only the six functions that Lzms calls, for algorithm 5 (LZMS), and hands the
 * work to wimlib's LZMS compressor. The compressed data starts with the uncompressed size,
 * so Decompress fails when asked for any other size. Input that LZMS cannot shrink is stored
 * as it is; Decompress copies it when its size equals the size asked for.
 * Build: gcc -shared -fPIC -o libcabinet.so cabinet.c -lwim */
#include <string.h>
#include <wimlib.h>

static int handle;

int CreateCompressor(unsigned alg, void *routines, void **h) { *h = &handle; return alg == 5; }
int CloseCompressor(void *h) { return 1; }
int CreateDecompressor(unsigned alg, void *routines, void **h) { *h = &handle; return alg == 5; }
int CloseDecompressor(void *h) { return 1; }

int Compress(void *h, const void *src, size_t src_len, void *dst, size_t dst_len, size_t *out_len)
{
    struct wimlib_compressor *c;
    size_t n = 0;
    if (dst_len < sizeof src_len) return 0;
    memcpy(dst, &src_len, sizeof src_len);
    dst = (char *)dst + sizeof src_len;
    dst_len -= sizeof src_len;
    if (src_len > 1) {
        if (wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, src_len, 0, &c)) return 0;
        /* Compressed output is kept strictly shorter than the input, so it never reads as stored. */
        n = wimlib_compress(src, src_len, dst, dst_len < src_len - 1 ? dst_len : src_len - 1, c);
        wimlib_free_compressor(c);
    }
    if (n == 0) {
        if (dst_len < src_len) return 0;
        memcpy(dst, src, src_len);
        n = src_len;
    }
    *out_len = sizeof src_len + n;
    return 1;
}

int Decompress(void *h, const void *src, size_t src_len, void *dst, size_t dst_len, size_t *out_len)
{
    struct wimlib_decompressor *d;
    size_t size;
    int failed;
    if (src_len < sizeof size) return 0;
    memcpy(&size, src, sizeof size);
    if (size != dst_len) return 0;
    src = (const char *)src + sizeof size;
    src_len -= sizeof size;
    if (src_len == dst_len) memcpy(dst, src, src_len);
    else {
        if (wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, dst_len, &d)) return 0;
        failed = wimlib_decompress(src, src_len, dst, dst_len, d);
        wimlib_free_decompressor(d);
        if (failed) return 0;
    }
    *out_len = dst_len;
    return 1;
}
