/*
 * Stand-in, not the maker's code: the simulated device behind every native SDK stand-in
 * (see standin.h).
 */
#include "standin.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_SETTINGS 256
#define MAX_PICTURES 16
#define RAW_SIZE 65536

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char version[256] = "1.00";
static char versionInput[256] = "";
static int width = 640, height = 480;
static char *tags[MAX_SETTINGS], *values[MAX_SETTINGS];
static int nSettings;
static int pictureIds[MAX_PICTURES], pictureLens[MAX_PICTURES];
static unsigned char *pictures[MAX_PICTURES];
static int nPictures;
static unsigned char raw[RAW_SIZE];
static int rawLen;
static __thread int inverted, jpegWanted;

const char *standin_env(const char *name)
{
    const char *v = getenv(name);
    return (v != NULL && v[0] != '\0') ? v : NULL;
}

static int env_int_ok(const char *name, int value)
{
    const char *v = standin_env(name);
    return v == NULL || atoi(v) == value;
}

int standin_port_ok(int port) { return env_int_ok("STANDIN_PORT", port); }
int standin_baud_ok(int baud) { return env_int_ok("STANDIN_BAUD", baud); }

void standin_host(char *ip, int ipLen, int *port)
{
    const char *v = standin_env("STANDIN_HOST");
    const char *colon = v != NULL ? strrchr(v, ':') : NULL;
    if (colon == NULL)
    {
        snprintf(ip, ipLen, "127.0.0.1");
        *port = 23;
        return;
    }
    snprintf(ip, ipLen, "%.*s", (int)(colon - v), v);
    *port = atoi(colon + 1);
}

int standin_host_ok(const char *ip, int port)
{
    char hostIp[64];
    int hostPort;
    if (standin_env("STANDIN_HOST") == NULL)
        return 1;
    standin_host(hostIp, sizeof hostIp, &hostPort);
    return strcmp(hostIp, ip) == 0 && hostPort == port;
}

void standin_connect(void)
{
    const char *v = standin_env("STANDIN_VERSION");
    pthread_mutex_lock(&lock);
    if (v == NULL)
        v = "1.00";
    if (strcmp(v, versionInput) != 0)
    {
        snprintf(versionInput, sizeof versionInput, "%s", v);
        snprintf(version, sizeof version, "%s", v);
    }
    pthread_mutex_unlock(&lock);
}

void standin_reset(void)
{
    int i;
    pthread_mutex_lock(&lock);
    versionInput[0] = '\0';
    for (i = 0; i < nSettings; i++)
    {
        free(tags[i]);
        free(values[i]);
    }
    for (i = 0; i < nPictures; i++)
        free(pictures[i]);
    nSettings = nPictures = rawLen = 0;
    width = 640;
    height = 480;
    pthread_mutex_unlock(&lock);
    standin_connect();
}

const char *standin_label(void) { return standin_env("STANDIN_LABEL"); }

const char *standin_version(void) { return version; }

void standin_set_version(const char *v)
{
    pthread_mutex_lock(&lock);
    snprintf(version, sizeof version, "%s", v);
    pthread_mutex_unlock(&lock);
}

static int is_tag(const char *tag, const char *a, const char *b)
{
    return strcmp(tag, a) == 0 || strcmp(tag, b) == 0;
}

void standin_set(const char *tag, const char *value)
{
    int i;
    if (is_tag(tag, "IMGMXX", "IMGMAXX")) { width = atoi(value); return; }
    if (is_tag(tag, "IMGMXY", "IMGMAXY")) { height = atoi(value); return; }
    pthread_mutex_lock(&lock);
    for (i = 0; i < nSettings && strcmp(tags[i], tag) != 0; i++)
        ;
    if (i == nSettings && nSettings < MAX_SETTINGS)
        tags[nSettings++] = strdup(tag);
    else
        free(values[i]);
    if (i < MAX_SETTINGS)
        values[i] = strdup(value);
    pthread_mutex_unlock(&lock);
}

const char *standin_get(const char *tag)
{
    static __thread char number[16];
    int i;
    if (is_tag(tag, "IMGMXX", "IMGMAXX") || is_tag(tag, "IMGMXY", "IMGMAXY"))
    {
        snprintf(number, sizeof number, "%d", is_tag(tag, "IMGMXX", "IMGMAXX") ? width : height);
        return number;
    }
    for (i = 0; i < nSettings; i++)
        if (strcmp(tags[i], tag) == 0)
            return values[i];
    return "0";
}

int standin_setting(int i, const char **tag, const char **value)
{
    if (i < 0 || i >= nSettings)
        return 0;
    *tag = tags[i];
    *value = values[i];
    return 1;
}

void standin_image_size(int *w, int *h)
{
    *w = width;
    *h = height;
}

/* A gradient with a dark band where the label's bytes fall, so each picture differs by input. */
static unsigned char pixel(int x, int y)
{
    const char *label = standin_label();
    int v = (x * 255 / (width > 1 ? width - 1 : 1) + y) & 0xFF;
    if (label != NULL && y >= height / 3 && y < 2 * height / 3)
        v = (label[(x / 8) % strlen(label)] & 1) ? 0 : 255;
    return (unsigned char)(inverted ? 255 - v : v);
}

unsigned char *standin_raw_pixels(int *len)
{
    int x, y;
    unsigned char *p = malloc((size_t)width * height);
    for (y = 0; y < height; y++)
        for (x = 0; x < width; x++)
            p[y * width + x] = pixel(x, y);
    *len = width * height;
    return p;
}

static void put32(unsigned char *p, unsigned int v)
{
    p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

static unsigned char *make_bmp(int *len)
{
    int stride = (width + 3) & ~3, x, y, i;
    int offset = 14 + 40 + 256 * 4, size = offset + stride * height;
    unsigned char *b = calloc(1, size);
    b[0] = 'B'; b[1] = 'M';
    put32(b + 2, size);
    put32(b + 10, offset);
    put32(b + 14, 40);
    put32(b + 18, width);
    put32(b + 22, height);
    b[26] = 1; b[28] = 8;
    put32(b + 34, stride * height);
    put32(b + 46, 256);
    for (i = 0; i < 256; i++)
        b[54 + i * 4] = b[55 + i * 4] = b[56 + i * 4] = i;
    for (y = 0; y < height; y++)
        for (x = 0; x < width; x++)
            b[offset + (height - 1 - y) * stride + x] = pixel(x, y);
    *len = size;
    return b;
}

unsigned char *standin_read_file(const char *path, int *len)
{
    FILE *f = path != NULL ? fopen(path, "rb") : NULL;
    unsigned char *data;
    long n;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(n > 0 ? n : 1);
    if (n <= 0 || fread(data, 1, n, f) != (size_t)n)
    {
        free(data);
        fclose(f);
        return NULL;
    }
    fclose(f);
    *len = (int)n;
    return data;
}

unsigned char *standin_image(int pictureId, int *len)
{
    const char *file = standin_env("STANDIN_IMAGE");
    int i;
    for (i = 0; i < nPictures; i++)
        if (pictureIds[i] == pictureId)
        {
            unsigned char *copy = malloc(pictureLens[i]);
            memcpy(copy, pictures[i], pictureLens[i]);
            *len = pictureLens[i];
            return copy;
        }
    if (file != NULL)
        return standin_read_file(file, len);
    return jpegWanted ? standin_jpeg(len) : make_bmp(len);
}

unsigned char *standin_picture(int pictureId, int jpeg, int invert, int *len)
{
    unsigned char *image;
    jpegWanted = jpeg;
    inverted = invert;
    image = standin_image(pictureId, len);
    jpegWanted = inverted = 0;
    return image;
}

void standin_progress(standin_setpos setPos)
{
    int step;
    for (step = 10; step <= 100 && setPos != NULL; step += 10)
        setPos(step);
}

void standin_store_picture(int pictureId, const unsigned char *data, int len, standin_setpos setPos)
{
    int i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < nPictures && pictureIds[i] != pictureId; i++)
        ;
    if (i == nPictures && nPictures < MAX_PICTURES)
        nPictures++;
    else
        free(pictures[i]);
    if (i < MAX_PICTURES)
    {
        pictureIds[i] = pictureId;
        pictures[i] = malloc(len > 0 ? len : 1);
        memcpy(pictures[i], data, len);
        pictureLens[i] = len;
    }
    pthread_mutex_unlock(&lock);
    standin_progress(setPos);
}

int standin_load_firmware(const char *path, standin_setpos setPos)
{
    int len;
    const char *name, *slash, *dot;
    char newVersion[256];
    unsigned char *data = standin_read_file(path, &len);
    if (data == NULL)
        return 0;
    free(data);
    standin_progress(setPos);
    slash = strrchr(path, '/');
    name = slash != NULL ? slash + 1 : path;
    slash = strrchr(name, '\\');
    name = slash != NULL ? slash + 1 : name;
    dot = strrchr(name, '.');
    snprintf(newVersion, sizeof newVersion, "%.*s", dot != NULL ? (int)(dot - name) : (int)strlen(name), name);
    standin_set_version(newVersion);
    return 1;
}

void standin_raw_push(const void *data, int len)
{
    pthread_mutex_lock(&lock);
    if (len > RAW_SIZE - rawLen)
        len = RAW_SIZE - rawLen;
    memcpy(raw + rawLen, data, len);
    rawLen += len;
    pthread_mutex_unlock(&lock);
}

int standin_raw_read(void *buf, int max)
{
    int n;
    pthread_mutex_lock(&lock);
    n = rawLen < max ? rawLen : max;
    memcpy(buf, raw, n);
    memmove(raw, raw + n, rawLen - n);
    rawLen -= n;
    pthread_mutex_unlock(&lock);
    return n;
}

int standin_raw_avail(void) { return rawLen; }

void standin_raw_flush(void)
{
    pthread_mutex_lock(&lock);
    rawLen = 0;
    pthread_mutex_unlock(&lock);
}

int standin_trigger(void)
{
    const char *label = standin_label();
    if (label == NULL)
        return 0;
    standin_raw_push(label, (int)strlen(label));
    return (int)strlen(label);
}
