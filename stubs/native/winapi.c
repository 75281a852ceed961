/* Stand-in for the Windows DLLs that fenletra and its installer call (user32, crypt32, kernel32, wininet, ws2_32).
 * The build compiles this one file into libuser32.so, libcrypt32.so, libkernel32.so, libwininet.so and
 * libws2_32.so; Mono finds "user32.dll" as libuser32.so through LD_LIBRARY_PATH.
 * CryptProtectData/CryptUnprotectData do real per-user encryption: AES-256-GCM under a key file that only the
 * user can read, made on first use. No Windows window manager stands behind Mono, so the window calls are
 * plain stand-ins, and there is no WinINET to tell of a proxy change. ws2_32's setsockopt does IP_UNICAST_IF with
 * Linux's SO_BINDTODEVICE. */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <net/if.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <stdio.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

/* Same string, same id in every process, in the range Windows gives registered messages. */
unsigned int RegisterWindowMessage(const char *name)
{
    uint32_t h = 2166136261u;
    for (const unsigned char *p = (const unsigned char *)name; *p; p++) h = (h ^ *p) * 16777619u;
    return 0xC000 + h % 0x4000;
}

int PostMessage(void *hwnd, unsigned int msg, void *wparam, void *lparam) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return NULL; }
int ReleaseCapture(void) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 0; }

int InternetSetOption(void *handle, int option, void *buffer, int length) { return 1; }

/* Windows' IP_UNICAST_IF (IPPROTO_IP, 31, an interface index in network byte order) sends through that interface;
 * Linux binds the socket to the interface's name for that. The system call is made directly: calling setsockopt
 * from here could come back to this function. */
int setsockopt(int fd, int level, int name, const void *value, socklen_t length)
{
    char ifname[IF_NAMESIZE];
    uint32_t index;
    if (level != 0 || name != 31 || length != sizeof index) return syscall(SYS_setsockopt, fd, level, name, value, length);
    memcpy(&index, value, sizeof index);
    if (!if_indextoname(ntohl(index), ifname)) return -1;
    return syscall(SYS_setsockopt, fd, SOL_SOCKET, SO_BINDTODEVICE, ifname, (socklen_t)(strlen(ifname) + 1));
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

enum { KEY_LEN = 32, NONCE_LEN = 12, TAG_LEN = 16 };

/* Reads the user's key, making it (mode 0600) on first use. */
static int user_key(unsigned char key[KEY_LEN])
{
    char path[4096];
    const char *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    if (config && *config) snprintf(path, sizeof path, "%s", config);
    else if (home && *home) snprintf(path, sizeof path, "%s/.config", home);
    else return 0;
    mkdir(path, 0700);
    strncat(path, "/dpapi-stand-in.key", sizeof path - strlen(path) - 1);

    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd >= 0)
    {
        int ok = RAND_bytes(key, KEY_LEN) == 1 && write(fd, key, KEY_LEN) == KEY_LEN;
        close(fd);
        if (!ok) unlink(path);
        return ok;
    }
    if (errno != EEXIST || (fd = open(path, O_RDONLY)) < 0) return 0;
    int ok = read(fd, key, KEY_LEN) == KEY_LEN;
    close(fd);
    return ok;
}

/* Blob layout: nonce | tag | ciphertext. */
int CryptProtectData(DATA_BLOB *in, const void *description, void *entropy, void *reserved, void *prompt,
                     int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_LEN];
    if (!in || !out || !user_key(key)) return 0;
    unsigned char *blob = malloc(NONCE_LEN + TAG_LEN + in->cbData + 1);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int len = 0, ok = blob && ctx && RAND_bytes(blob, NONCE_LEN) == 1
        && EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, blob) == 1
        && EVP_EncryptUpdate(ctx, blob + NONCE_LEN + TAG_LEN, &len, in->pbData, in->cbData) == 1
        && EVP_EncryptFinal_ex(ctx, blob + NONCE_LEN + TAG_LEN + len, &len) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, blob + NONCE_LEN) == 1;
    EVP_CIPHER_CTX_free(ctx);
    memset(key, 0, sizeof key);
    if (!ok) { free(blob); return 0; }
    out->cbData = NONCE_LEN + TAG_LEN + in->cbData;
    out->pbData = blob;
    return 1;
}

/* Fails on a blob that does not authenticate under this user's key. */
int CryptUnprotectData(DATA_BLOB *in, void *description, void *entropy, void *reserved, void *prompt,
                       int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_LEN];
    if (!in || !out || in->cbData < NONCE_LEN + TAG_LEN || !user_key(key)) return 0;
    int size = in->cbData - NONCE_LEN - TAG_LEN, len = 0;
    unsigned char *plain = malloc(size + 1);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int ok = plain && ctx
        && EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, in->pbData) == 1
        && EVP_DecryptUpdate(ctx, plain, &len, in->pbData + NONCE_LEN + TAG_LEN, size) == 1
        && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, in->pbData + NONCE_LEN) == 1
        && EVP_DecryptFinal_ex(ctx, plain + len, &len) == 1;
    EVP_CIPHER_CTX_free(ctx);
    memset(key, 0, sizeof key);
    if (!ok) { free(plain); return 0; }
    out->cbData = size;
    out->pbData = plain;
    return 1;
}
