/*
 * Stand-in, not the maker's code: the one simulated device shared by every native SDK stand-in
 * in this folder (see ../../README.md). Built once as libstandin.so; every stand-in DLL links to
 * it, so all of them see the same device: its version, settings, pictures and raw channel.
 * Inputs come from the environment (STANDIN_LABEL, STANDIN_IMAGE, STANDIN_PORT, STANDIN_BAUD,
 * STANDIN_HOST, STANDIN_VERSION, STANDIN_USB), read when a call needs them.
 */
#ifndef STANDIN_H
#define STANDIN_H

typedef void (*standin_setpos)(int nPos);

/* The variable's value, or NULL when it is unset or empty. */
const char *standin_env(const char *name);

/* Whether the device answers on COM<port> / at this baud / at ip:port (unset input: any). */
int standin_port_ok(int port);
int standin_baud_ok(int baud);
int standin_host_ok(const char *ip, int port);
/* The device's "ip:port" for discovery: STANDIN_HOST, or 127.0.0.1:23 when unset. */
void standin_host(char *ip, int ipLen, int *port);

/* A new link to the device: a changed STANDIN_VERSION restarts the device at that version. */
void standin_connect(void);
/* Restarts the device: the version of STANDIN_VERSION, no settings, pictures or raw bytes, the
 * image size 640 x 480 (the tests start each test on a fresh device). */
void standin_reset(void);

/* The barcode in view, or NULL when nothing is read. */
const char *standin_label(void);

const char *standin_version(void);
void standin_set_version(const char *version);

/* Settings by tag. A tag never set reads "0"; the image-size tags (IMGMXX, IMGMAXX and
 * IMGMXY, IMGMAXY) read and set the image width and height (640 x 480 at start). */
void standin_set(const char *tag, const char *value);
const char *standin_get(const char *tag);
/* The stored settings in the order first set: tag and value of the i-th, 0 past the end. */
int standin_setting(int i, const char **tag, const char **value);

void standin_image_size(int *width, int *height);
/* A picture as the device sends it (malloc'd, *len bytes): the one stored by
 * standin_store_picture for this id, else the STANDIN_IMAGE file, else an 8-bit grayscale BMP
 * of the image size. NULL when the STANDIN_IMAGE file can't be read. */
unsigned char *standin_image(int pictureId, int *len);
/* The 8-bit pixels of the generated image, row by row, without a header (malloc'd). */
unsigned char *standin_raw_pixels(int *len);
/* Takes an uploaded picture, reporting progress as a firmware load does. */
void standin_store_picture(int pictureId, const unsigned char *data, int len, standin_setpos setPos);

/* The whole file (malloc'd, *len bytes), or NULL when it is missing or empty (or path NULL). */
unsigned char *standin_read_file(const char *path, int *len);
/* Reads the whole file and reports progress up to 100 through setPos (may be NULL). On success
 * (1) the version becomes the file's name without folder and extension; a missing or empty
 * file gives 0. */
int standin_load_firmware(const char *path, standin_setpos setPos);
/* Reports progress 10, 20 ... 100 through setPos (may be NULL). */
void standin_progress(standin_setpos setPos);

/* The raw channel: what the device sends by itself, such as the label after a trigger-on. */
void standin_raw_push(const void *data, int len);
int standin_raw_read(void *buf, int max);
int standin_raw_avail(void);
void standin_raw_flush(void);
/* Puts the label in view, if any, on the raw channel; returns its length (0: none). */
int standin_trigger(void);

/* ---- The HHP imager family (standin_hhp.c) ---- */

/* Whether the device sits in its boot loader (its version is "boot"): it answers no menu
 * command then and takes S-record lines instead. */
int standin_boot_mode(void);
/* The answer to a menu command: each of the commands joined by ';' is set (TAG + value) or
 * queried (TAG + '?' or '%'), answered as TAG, value, ACK (0x06), joined by ';' and ended by the
 * command's terminator ('.', '!', '@'; '.' where it has none). Version queries answer the
 * version text, "?!" every stored setting. Returns the length (the terminator counted), or -1
 * when the device gives no answer (boot mode, or not a menu command). */
int standin_menu_reply(const char *cmd, char *out, int max);
/* The answer to raw bytes: a leading SYN 'M' CR is skipped, the rest answered as a menu command
 * followed by "\r\n#"; 0 when there is no answer. */
int standin_raw_reply(const unsigned char *data, int len, char *out, int max);
/* Bytes written on the device's own line: answered on the raw channel (as standin_raw_reply);
 * in boot mode an S-record line gets 0x11, the end record "Done" and the version of the S0
 * header. */
void standin_hhp_write(const unsigned char *data, int len);
/* Waits up to timeoutMs for max bytes on the raw channel, then reads what is there. */
int standin_raw_wait_read(void *buf, int max, int timeoutMs);
/* A trigger-and-wait: the label (1), or 0 with *len 0 after timeoutMs when nothing is read. */
int standin_wait_label(char *buf, int max, int *len, int timeoutMs);
/* FlashScanner232 of the serial flash tools: BSTR file and port ("COMn"); 0 on success. */
int standin_flash_scanner(const unsigned short *file, const unsigned short *port, standin_setpos setPos);

/* SSI scanners: window messages (standin_post.c), JPEG pictures (standin_jpeg.c). */
/* Posts msg with wParam and lParam to the WinForms window hwnd of this program, as user32's
 * PostMessage does on Windows; the window gets it in WndProc during Application.DoEvents().
 * 1 when posted. */
int standin_post(void *hwnd, int msg, long wParam, long lParam);
/* The generated picture (see standin_image) as a grayscale JPEG (malloc'd, *len bytes). */
unsigned char *standin_jpeg(int *len);
/* standin_image, but a generated picture comes as a JPEG when jpeg is set and with its pixels
 * inverted when invert is set (a stored picture or the STANDIN_IMAGE file comes as it is). */
unsigned char *standin_picture(int pictureId, int jpeg, int invert, int *len);

/* ---- Registry values kept by the advapi32 stand-in (standin_reg.c), read by the ISCP
 * plugin stand-in ---- */
void standin_reg_set(const char *name, const void *data, int len);
/* Copies the value into buf (at most max bytes): its length, or -1 when never set. */
int standin_reg_get(const char *name, void *buf, int max);

#endif
