/* A stand-in for Windows' cabinet.dll on Linux, for the setup under Mono: the
 * six compressor calls that Lzms.cs makes, with the work handed to wimlib's
 * LZMS. Each block starts with one byte of this stand-in's own: 1 when LZMS
 * follows, 0 when the bytes are stored as they are (wimlib gives nothing back
 * for tiny or incompressible blocks). Blocks are not those of cabinet.dll. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wimlib.h>

#define COMPRESS_ALGORITHM_LZMS 5
#define STORED 0
#define PACKED 1
#define LZMS_LARGEST ((size_t)1 << 30)

/* A handle says only what it was made for; wimlib's coders are made for each
 * block, since they must know its size. */
struct coder { int algorithm; };

static int make(uint32_t algorithm, void **handle)
{
    struct coder *c;
    if (algorithm != COMPRESS_ALGORITHM_LZMS || handle == NULL) { errno = EINVAL; return 0; }
    c = malloc(sizeof *c);
    if (c == NULL) { errno = ENOMEM; return 0; }
    c->algorithm = (int)algorithm;
    *handle = c;
    return 1;
}

int CreateCompressor(uint32_t algorithm, void *allocation, void **handle)
{
    (void)allocation;
    return make(algorithm, handle);
}

int CreateDecompressor(uint32_t algorithm, void *allocation, void **handle)
{
    (void)allocation;
    return make(algorithm, handle);
}

int CloseCompressor(void *handle) { free(handle); return 1; }
int CloseDecompressor(void *handle) { free(handle); return 1; }

int Compress(void *handle, const uint8_t *source, size_t size, uint8_t *target, size_t room, size_t *written)
{
    struct wimlib_compressor *lzms = NULL;
    size_t packed = 0;
    if (handle == NULL || room < 1) { errno = EINVAL; return 0; }
    if (size > 0 && size <= LZMS_LARGEST &&
        wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, size, 0, &lzms) == 0)
    {
        packed = wimlib_compress(source, size, target + 1, room - 1, lzms);
        wimlib_free_compressor(lzms);
    }
    if (packed > 0)
    {
        target[0] = PACKED;
        *written = packed + 1;
        return 1;
    }
    if (size > room - 1) { errno = ENOBUFS; return 0; }
    target[0] = STORED;
    memcpy(target + 1, source, size);
    *written = size + 1;
    return 1;
}

/* The block's raw size is the target's: Lzms.Unpack knows it exactly. */
int Decompress(void *handle, const uint8_t *source, size_t size, uint8_t *target, size_t room, size_t *written)
{
    struct wimlib_decompressor *lzms = NULL;
    int failed;
    if (handle == NULL || size < 1) { errno = EINVAL; return 0; }
    if (source[0] == STORED)
    {
        if (size - 1 > room) { errno = ENOBUFS; return 0; }
        memcpy(target, source + 1, size - 1);
        *written = size - 1;
        return 1;
    }
    if (source[0] != PACKED || room == 0 || room > LZMS_LARGEST ||
        wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, room, &lzms) != 0)
    {
        errno = EINVAL;
        return 0;
    }
    failed = wimlib_decompress(source + 1, size - 1, target, room, lzms);
    wimlib_free_decompressor(lzms);
    if (failed) { errno = EILSEQ; return 0; }
    *written = room;
    return 1;
}
