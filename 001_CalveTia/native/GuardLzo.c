/*
 * GuardLzo.dll: the LZO1X decompressor that GuardLzo.Decode (src/GuardLzo.cs) loads to unpack the
 * guard provider's .lz files. Built for x86 and x64 by CalveTia.csproj and embedded as
 * GuardLzo.x86 and GuardLzo.x64.
 *
 * guard_lzo_decode returns 0 with *written set to the bytes produced. Any other value means the
 * input is corrupt: every read and write is checked against its buffer, so a bad stream is
 * refused instead of reading or writing out of bounds.
 */
#include <stddef.h>

#ifdef _WIN32
#define GUARD_EXPORT __declspec(dllexport)
#define GUARD_CALL __cdecl
#else
#define GUARD_EXPORT
#define GUARD_CALL
#endif

enum { LZO_OK = 0, LZO_INPUT_OVERRUN = 1, LZO_OUTPUT_OVERRUN = 2, LZO_LOOKBEHIND = 3, LZO_TRAILING = 4, LZO_ARGUMENT = 5 };

typedef struct {
    const unsigned char *in;
    size_t ip, in_len;
    unsigned char *out;
    size_t op, out_cap;
} Stream;

static int next_byte(Stream *s, size_t *value)
{
    if (s->ip >= s->in_len) return LZO_INPUT_OVERRUN;
    *value = s->in[s->ip++];
    return LZO_OK;
}

/* A length field of zero continues in the next bytes: 255 for each zero byte, then a non-zero
   byte that ends it. A length past the capacity is refused before it can overflow. */
static int extend(Stream *s, size_t base, size_t *length)
{
    size_t value, zeros = 0;
    for (;;) {
        if (next_byte(s, &value) != LZO_OK) return LZO_INPUT_OVERRUN;
        if (value != 0) break;
        if (++zeros > s->out_cap / 255) return LZO_OUTPUT_OVERRUN;
    }
    *length = base + 255 * zeros + value;
    return LZO_OK;
}

static int copy_literals(Stream *s, size_t count)
{
    if (count > s->in_len - s->ip) return LZO_INPUT_OVERRUN;
    if (count > s->out_cap - s->op) return LZO_OUTPUT_OVERRUN;
    while (count-- > 0) s->out[s->op++] = s->in[s->ip++];
    return LZO_OK;
}

/* The source may overlap the bytes being written, so the match is copied one byte at a time. */
static int copy_match(Stream *s, size_t distance, size_t length)
{
    if (distance > s->op) return LZO_LOOKBEHIND;
    if (length > s->out_cap - s->op) return LZO_OUTPUT_OVERRUN;
    while (length-- > 0) { s->out[s->op] = s->out[s->op - distance]; s->op++; }
    return LZO_OK;
}

GUARD_EXPORT int GUARD_CALL guard_lzo_decode(const unsigned char *input, unsigned int size,
    unsigned char *output, unsigned int capacity, unsigned int *written)
{
    Stream s;
    size_t t, h, lo, hi, length, distance, trailing;
    int state = 0, result;

    if (written == NULL || (input == NULL && size != 0) || (output == NULL && capacity != 0)) return LZO_ARGUMENT;
    *written = 0;
    s.in = input; s.ip = 0; s.in_len = size; s.out = output; s.op = 0; s.out_cap = capacity;

    if ((result = next_byte(&s, &t)) != LZO_OK) return result;
    /* Only the first byte may start with a bare literal run of t - 17 bytes. */
    if (t > 17) {
        if ((result = copy_literals(&s, t - 17)) != LZO_OK) return result;
        state = t - 17 >= 4 ? 4 : (int)(t - 17);
        if ((result = next_byte(&s, &t)) != LZO_OK) return result;
    }
    for (;;) {
        if (t < 16) {
            if (state == 0) {
                /* A literal run; no literals trail it, and the next byte is an instruction. */
                length = t + 3;
                if (t == 0 && (result = extend(&s, 18, &length)) != LZO_OK) return result;
                if ((result = copy_literals(&s, length)) != LZO_OK) return result;
                state = 4;
                if ((result = next_byte(&s, &t)) != LZO_OK) return result;
                continue;
            }
            if ((result = next_byte(&s, &h)) != LZO_OK) return result;
            if (state == 4) { length = 3; distance = (h << 2) + (t >> 2) + 2049; }
            else { length = 2; distance = (h << 2) + (t >> 2) + 1; }
            trailing = t & 3;
        } else if (t < 32) {
            length = (t & 7) + 2;
            if ((t & 7) == 0 && (result = extend(&s, 9, &length)) != LZO_OK) return result;
            if ((result = next_byte(&s, &lo)) != LZO_OK || (result = next_byte(&s, &hi)) != LZO_OK) return result;
            distance = 16384 + ((t & 8) << 11) + (hi << 6) + (lo >> 2);
            if (distance == 16384) {
                /* End of stream: nothing may follow it. */
                if (s.ip != s.in_len) return LZO_TRAILING;
                *written = (unsigned int)s.op;
                return LZO_OK;
            }
            trailing = lo & 3;
        } else if (t < 64) {
            length = (t & 31) + 2;
            if ((t & 31) == 0 && (result = extend(&s, 33, &length)) != LZO_OK) return result;
            if ((result = next_byte(&s, &lo)) != LZO_OK || (result = next_byte(&s, &hi)) != LZO_OK) return result;
            distance = (hi << 6) + (lo >> 2) + 1;
            trailing = lo & 3;
        } else {
            length = t < 128 ? 3 + ((t >> 5) & 1) : 5 + ((t >> 5) & 3);
            if ((result = next_byte(&s, &h)) != LZO_OK) return result;
            distance = (h << 3) + ((t >> 2) & 7) + 1;
            trailing = t & 3;
        }
        if ((result = copy_match(&s, distance, length)) != LZO_OK) return result;
        if ((result = copy_literals(&s, trailing)) != LZO_OK) return result;
        state = (int)trailing;
        if ((result = next_byte(&s, &t)) != LZO_OK) return result;
    }
}
