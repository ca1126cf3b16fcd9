/*
 * Stand-in for the product's native package hashing library (Fennetia.Licence.Hashing.*.dll),
 * which no registry serves. It exports the four functions PackageHashApi imports, with UTF-16
 * strings as its CharSet.Unicode imports pass them.
 *
 * Hash version "v0": SHA-256 over every file under the package folder, in ordinal order of the
 * relative path, each as its path, a NUL byte, its size as 8 little-endian bytes and its content.
 * Token files (*.token) are left out, so writing or deleting a token does not change the hash that
 * tokens carry. The hash is written as "v0:" and 64 lower-case hex digits.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define HASH_SUCCESS 0
#define BAD_PARAM -1
#define BUFFER_TOO_SMALL -2
#define VERSION_NOT_FOUND -3
#define HASHING_ERROR -4

typedef uint16_t char16;

/* SHA-256 as FIPS 180-4 defines it. */
typedef struct { uint32_t state[8]; uint64_t length; uint8_t block[64]; size_t used; } sha256;

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(sha256 *s, const uint8_t *p)
{
    uint32_t w[64], a, b, c, d, e, f, g, h;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] +
               (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    a = s->state[0]; b = s->state[1]; c = s->state[2]; d = s->state[3];
    e = s->state[4]; f = s->state[5]; g = s->state[6]; h = s->state[7];
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        uint32_t t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    s->state[0] += a; s->state[1] += b; s->state[2] += c; s->state[3] += d;
    s->state[4] += e; s->state[5] += f; s->state[6] += g; s->state[7] += h;
}

static void sha256_init(sha256 *s)
{
    static const uint32_t init[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a,
                                     0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(s->state, init, sizeof init);
    s->length = 0;
    s->used = 0;
}

static void sha256_update(sha256 *s, const void *data, size_t size)
{
    const uint8_t *p = data;
    s->length += size;
    while (size--) {
        s->block[s->used++] = *p++;
        if (s->used == 64) {
            sha256_block(s, s->block);
            s->used = 0;
        }
    }
}

static void sha256_final(sha256 *s, uint8_t digest[32])
{
    uint64_t bits = s->length * 8;
    uint8_t pad = 0x80, zero = 0, length[8];
    sha256_update(s, &pad, 1);
    while (s->used != 56)
        sha256_update(s, &zero, 1);
    for (int i = 0; i < 8; i++)
        length[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha256_update(s, length, 8);
    for (int i = 0; i < 8; i++)
        for (int j = 0; j < 4; j++)
            digest[4 * i + j] = (uint8_t)(s->state[i] >> (24 - 8 * j));
}

/* UTF-16 to UTF-8, for file names; the caller frees the result. */
static char *to_utf8(const char16 *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    char *out = malloc(4 * n + 1), *o = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static char16 *to_utf16(const char *ascii)
{
    size_t n = strlen(ascii);
    char16 *out = malloc((n + 1) * sizeof(char16));
    for (size_t i = 0; out && i <= n; i++)
        out[i] = (unsigned char)ascii[i];
    return out;
}

typedef struct { char **items; size_t count, capacity; } list;

static int list_add(list *l, const char *item)
{
    if (l->count == l->capacity) {
        size_t capacity = l->capacity ? 2 * l->capacity : 64;
        char **items = realloc(l->items, capacity * sizeof(char *));
        if (!items)
            return -1;
        l->items = items;
        l->capacity = capacity;
    }
    return (l->items[l->count++] = strdup(item)) ? 0 : -1;
}

static int ends_with(const char *text, const char *end)
{
    size_t n = strlen(text), m = strlen(end);
    return n >= m && strcmp(text + n - m, end) == 0;
}

/* Adds the relative paths of the files under root/relative to files. */
static int collect(const char *root, const char *relative, list *files)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", root, relative);
    DIR *dir = opendir(path);
    if (!dir)
        return -1;
    int result = 0;
    struct dirent *entry;
    while (result == 0 && (entry = readdir(dir))) {
        if (!strcmp(entry->d_name, ".") || !strcmp(entry->d_name, ".."))
            continue;
        char child[4096], full[4096];
        snprintf(child, sizeof child, "%s%s%s", relative, *relative ? "/" : "", entry->d_name);
        snprintf(full, sizeof full, "%s/%s", root, child);
        struct stat info;
        if (stat(full, &info) != 0)
            result = -1;
        else if (S_ISDIR(info.st_mode))
            result = collect(root, child, files);
        else if (!ends_with(entry->d_name, ".token"))
            result = list_add(files, child);
    }
    closedir(dir);
    return result;
}

static int compare(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static int hash_v0(const char *root, char hex[68])
{
    list files = {0};
    int result = collect(root, "", &files);
    sha256 s;
    sha256_init(&s);
    if (result == 0)
        qsort(files.items, files.count, sizeof(char *), compare);
    for (size_t i = 0; result == 0 && i < files.count; i++) {
        char full[4096];
        snprintf(full, sizeof full, "%s/%s", root, files.items[i]);
        FILE *file = fopen(full, "rb");
        struct stat info;
        if (!file || fstat(fileno(file), &info) != 0) {
            result = -1;
        } else {
            uint8_t size[8], buffer[65536];
            for (int b = 0; b < 8; b++)
                size[b] = (uint8_t)((uint64_t)info.st_size >> (8 * b));
            sha256_update(&s, files.items[i], strlen(files.items[i]) + 1);
            sha256_update(&s, size, 8);
            size_t read;
            while ((read = fread(buffer, 1, sizeof buffer, file)) > 0)
                sha256_update(&s, buffer, read);
            if (ferror(file))
                result = -1;
        }
        if (file)
            fclose(file);
    }
    for (size_t i = 0; i < files.count; i++)
        free(files.items[i]);
    free(files.items);
    if (result != 0)
        return result;
    uint8_t digest[32];
    sha256_final(&s, digest);
    strcpy(hex, "v0:");
    for (int i = 0; i < 32; i++)
        sprintf(hex + 3 + 2 * i, "%02x", digest[i]);
    return 0;
}

static int equals_ascii(const char16 *text, const char *ascii)
{
    while (*ascii && *text == (unsigned char)*ascii) {
        text++;
        ascii++;
    }
    return *text == 0 && *ascii == 0;
}

/* bufSize is in characters, the terminating NUL included; when it is too small it is set to the
   size needed and BUFFER_TOO_SMALL is returned. */
int calculatePackageHash(const char16 *packagePath, char16 *hashOutputBuffer, uint32_t *bufSize, const char16 *hashVersion)
{
    if (!packagePath || !hashOutputBuffer || !bufSize || !hashVersion)
        return BAD_PARAM;
    if (!equals_ascii(hashVersion, "v0"))
        return VERSION_NOT_FOUND;
    char *root = to_utf8(packagePath);
    if (!root)
        return HASHING_ERROR;
    char hex[68];
    int result = hash_v0(root, hex);
    free(root);
    if (result != 0)
        return HASHING_ERROR;
    uint32_t needed = (uint32_t)strlen(hex) + 1;
    if (*bufSize < needed) {
        *bufSize = needed;
        return BUFFER_TOO_SMALL;
    }
    for (uint32_t i = 0; i < needed; i++)
        hashOutputBuffer[i] = (unsigned char)hex[i];
    *bufSize = needed;
    return HASH_SUCCESS;
}

/* The returned strings are allocated with malloc: the interop marshaller frees them. */
char16 *getPackageHashVersionList(void)
{
    return to_utf16("v0");
}

char16 *getPackageHashLatestVersion(void)
{
    return to_utf16("v0");
}

/* The version a hash was made with, read from its prefix; empty when it has none. */
char16 *getPackageHashVersion(const char16 *hashInput)
{
    return to_utf16(hashInput && hashInput[0] == 'v' && hashInput[1] == '0' && hashInput[2] == ':' ? "v0" : "");
}
