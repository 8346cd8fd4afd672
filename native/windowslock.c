/* windowslock.dll: the authenticator (TOTP) work behind src/Native.cs, built here with gcc as an
   ELF shared object under that name so that Mono's DllImport finds it beside the exe.
   HMAC-SHA1 and random bytes come from OpenSSL's libcrypto.

   Strings are UTF-16 (Native.cs marshals with CharSet.Unicode), so they are uint16_t here.
   The data folder is the literal path that Paths.DataDir names, joined to file names with '/',
   which is where Mono's Path.Combine puts the C# side's files (relative to the working directory).

   On this machine the registry that the C# side reads is Mono's own store: a key is a
   lower-cased folder under $MONO_REGISTRY_PATH (else /etc/mono/registry) and LocalMachine/, so
   DllRegisterServer / DllUnregisterServer create and remove those folders. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

#define SG_OK 0
#define SG_BADCODE 1
#define SG_THROTTLED 2
#define SG_NOTENROLLED 3
#define SG_ERROR 5
#define SG_ALREADY 6
#define SG_REPLAY 7

#define DATA_DIR "C:\\ProgramData\\windowslock"
#define SECRET_FILE DATA_DIR "/secret.txt"
#define PENDING_FILE DATA_DIR "/pending.txt"
#define STATE_FILE DATA_DIR "/state.txt"
#define PROBE_FILE DATA_DIR "/probe.tmp"

#define PROVIDER_GUID "{7963C6A9-90DE-447A-B958-9E9885AF0919}"
#define FILTER_GUID "{3258B9EB-8CAF-4F12-A498-F7A9BA05E9FE}"
#define AUTH_KEY "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\"

#define STEP 30
#define BACKUPS 10
#define MAX_FAILS 5
#define LOCK_SECONDS 30

/* An enrolment: the secret, the last step accepted, and the backup codes not used yet. */
typedef struct
{
    unsigned char key[20];
    long long last;
    char backups[BACKUPS][9];
} sg_secret;

/* Copies src into a UTF-16 buffer of chars characters; -1 when it does not fit whole. */
static int put_w(uint16_t *dst, int chars, const char *src)
{
    int n = (int)strlen(src), i;
    if (dst == NULL || chars <= 0) return -1;
    for (i = 0; i < n && i < chars - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
    return n < chars ? 0 : -1;
}

static void base32(const unsigned char *data, int len, char *out)
{
    static const char alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    int bits = 0, n = 0, i;
    unsigned int acc = 0;
    for (i = 0; i < len; i++)
    {
        acc = (acc << 8) | data[i];
        bits += 8;
        while (bits >= 5) { out[n++] = alphabet[(acc >> (bits - 5)) & 31]; bits -= 5; }
    }
    if (bits > 0) out[n++] = alphabet[(acc << (5 - bits)) & 31];
    out[n] = 0;
}

/* RFC 4226 HOTP with SHA-1 and dynamic truncation, which TOTP runs on the step number. */
static unsigned int hotp(const unsigned char *key, int keylen, unsigned long long counter, int digits)
{
    unsigned char msg[8], mac[EVP_MAX_MD_SIZE];
    unsigned int maclen = 0, code, mod = 1;
    int i, off;
    for (i = 7; i >= 0; i--) { msg[i] = (unsigned char)(counter & 0xff); counter >>= 8; }
    if (HMAC(EVP_sha1(), key, keylen, msg, 8, mac, &maclen) == NULL) return 0xffffffffu;
    off = mac[maclen - 1] & 0x0f;
    code = ((mac[off] & 0x7fu) << 24) | (mac[off + 1] << 16) | (mac[off + 2] << 8) | mac[off + 3];
    for (i = 0; i < digits; i++) mod *= 10;
    return code % mod;
}

static int ensure_dir(void)
{
    if (mkdir(DATA_DIR, 0700) != 0 && errno != EEXIST) return -1;
    return chmod(DATA_DIR, 0700);
}

static int load_secret(const char *path, sg_secret *s)
{
    char line[128];
    int nb = 0, got = 0, i;
    FILE *f = fopen(path, "r");
    if (f == NULL) return -1;
    memset(s, 0, sizeof *s);
    while (fgets(line, sizeof line, f) != NULL)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, "secret=", 7) == 0 && strlen(line) == 7 + 40)
        {
            for (i = 0; i < 20; i++)
            {
                unsigned int b;
                sscanf(line + 7 + 2 * i, "%2x", &b);
                s->key[i] = (unsigned char)b;
            }
            got = 1;
        }
        else if (strncmp(line, "last=", 5) == 0) s->last = atoll(line + 5);
        else if (strncmp(line, "backup=", 7) == 0 && nb < BACKUPS) snprintf(s->backups[nb++], 9, "%.8s", line + 7);
    }
    fclose(f);
    return got ? 0 : -1;
}

static int save_secret(const char *path, const sg_secret *s)
{
    int i;
    FILE *f;
    if (ensure_dir() != 0) return -1;
    f = fopen(path, "w");
    if (f == NULL) return -1;
    chmod(path, 0600);
    fprintf(f, "secret=");
    for (i = 0; i < 20; i++) fprintf(f, "%02x", s->key[i]);
    fprintf(f, "\nlast=%lld\n", s->last);
    for (i = 0; i < BACKUPS; i++)
        if (s->backups[i][0]) fprintf(f, "backup=%s\n", s->backups[i]);
    return fclose(f) == 0 ? 0 : -1;
}

/* The throttle: wrong codes in a row, and until when verification is locked. */
static void load_state(int *fails, long long *until)
{
    char line[64];
    FILE *f = fopen(STATE_FILE, "r");
    *fails = 0;
    *until = 0;
    if (f == NULL) return;
    while (fgets(line, sizeof line, f) != NULL)
    {
        if (strncmp(line, "fails=", 6) == 0) *fails = atoi(line + 6);
        else if (strncmp(line, "until=", 6) == 0) *until = atoll(line + 6);
    }
    fclose(f);
}

static void save_state(int fails, long long until)
{
    FILE *f;
    if (ensure_dir() != 0) return;
    f = fopen(STATE_FILE, "w");
    if (f == NULL) return;
    fprintf(f, "fails=%d\nuntil=%lld\n", fails, until);
    fclose(f);
}

/* The registry key's folder in Mono's store. */
static void reg_path(char *out, size_t size, const char *key)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    size_t n;
    char *p;
    snprintf(out, size, "%s/LocalMachine/", store != NULL && store[0] ? store : "/etc/mono/registry");
    n = strlen(out);
    snprintf(out + n, size - n, "%s", key);
    for (p = out + n; *p; p++) *p = *p == '\\' ? '/' : (char)tolower((unsigned char)*p);
}

static int mkdirs(const char *path)
{
    char buf[512];
    char *p;
    snprintf(buf, sizeof buf, "%s", path);
    for (p = buf + 1; *p; p++)
    {
        if (*p != '/') continue;
        *p = 0;
        if (mkdir(buf, 0755) != 0 && errno != EEXIST) return -1;
        *p = '/';
    }
    return mkdir(buf, 0755) != 0 && errno != EEXIST ? -1 : 0;
}

/* A key folder holds at most its values file, since these keys have no subkeys. */
static int rmkey(const char *path)
{
    char values[600];
    snprintf(values, sizeof values, "%s/values.xml", path);
    unlink(values);
    return rmdir(path) != 0 && errno != ENOENT ? -1 : 0;
}

int SG_SelfTest(uint16_t *detail, int chars)
{
    static const unsigned char rfc_key[] = "12345678901234567890";
    char b32[16];
    /* RFC 6238's SHA-1 vector: T = 59 s is step 1, 8 digits. */
    if (hotp(rfc_key, 20, 59 / STEP, 8) != 94287082u) { put_w(detail, chars, "hmac-sha1 failed"); return SG_ERROR; }
    /* RFC 4648's base32 vector, without padding. */
    base32((const unsigned char *)"foobar", 6, b32);
    if (strcmp(b32, "MZXW6YTBOI") != 0) { put_w(detail, chars, "base32 failed"); return SG_ERROR; }
    put_w(detail, chars, "hmac-sha1 ok, base32 ok");
    return SG_OK;
}

int SG_Probe(uint16_t *detail, int chars)
{
    unsigned char rnd[16], back[16];
    FILE *f;
    int i, nonzero = 0;
    if (RAND_bytes(rnd, sizeof rnd) != 1) { put_w(detail, chars, "random bytes failed"); return SG_ERROR; }
    for (i = 0; i < (int)sizeof rnd; i++) nonzero |= rnd[i];
    if (!nonzero) { put_w(detail, chars, "random bytes all zero"); return SG_ERROR; }
    if (ensure_dir() != 0 || (f = fopen(PROBE_FILE, "wb")) == NULL) { put_w(detail, chars, "data folder not writable"); return SG_ERROR; }
    i = fwrite(rnd, 1, sizeof rnd, f) == sizeof rnd;
    if (fclose(f) != 0) i = 0;
    f = fopen(PROBE_FILE, "rb");
    if (f != NULL)
    {
        i = i && fread(back, 1, sizeof back, f) == sizeof back && memcmp(rnd, back, sizeof rnd) == 0;
        fclose(f);
    }
    else i = 0;
    if (unlink(PROBE_FILE) != 0) i = 0;
    if (!i) { put_w(detail, chars, "probe file failed"); return SG_ERROR; }
    put_w(detail, chars, "random ok, data folder ok");
    return SG_OK;
}

int SG_Enroll(uint16_t *uri, int uriChars, uint16_t *secret, int secretChars, uint16_t *backups, int backupChars, int overwrite)
{
    sg_secret s;
    char b32[40], host[256], text[512], codes[BACKUPS * 10 + 1];
    unsigned int r[BACKUPS];
    int i;
    if (!overwrite && access(SECRET_FILE, F_OK) == 0) return SG_ALREADY;
    memset(&s, 0, sizeof s);
    if (RAND_bytes(s.key, sizeof s.key) != 1 || RAND_bytes((unsigned char *)r, sizeof r) != 1) return SG_ERROR;
    base32(s.key, sizeof s.key, b32);
    if (gethostname(host, sizeof host) != 0) snprintf(host, sizeof host, "computer");
    host[sizeof host - 1] = 0;
    codes[0] = 0;
    for (i = 0; i < BACKUPS; i++)
    {
        snprintf(s.backups[i], 9, "%08u", r[i] % 100000000u);
        strcat(codes, s.backups[i]);
        if (i < BACKUPS - 1) strcat(codes, "\r\n");
    }
    snprintf(text, sizeof text, "otpauth://totp/windowslock:%s?secret=%s&issuer=windowslock", host, b32);
    if (put_w(uri, uriChars, text) != 0 || put_w(secret, secretChars, b32) != 0 || put_w(backups, backupChars, codes) != 0)
        return SG_ERROR;
    return save_secret(PENDING_FILE, &s) == 0 ? SG_OK : SG_ERROR;
}

int SG_VerifyCode(const uint16_t *code, int commitNow)
{
    sg_secret s;
    char digits[16];
    long long now = (long long)time(NULL), until, step, matched = -1;
    int fails, n = 0, i, backup = -1, pending = 1;
    load_state(&fails, &until);
    if (until > now) return SG_THROTTLED;
    if (load_secret(PENDING_FILE, &s) != 0)
    {
        pending = 0;
        if (load_secret(SECRET_FILE, &s) != 0) return SG_NOTENROLLED;
    }
    while (code != NULL && code[n] != 0 && n < (int)sizeof digits - 1)
    {
        digits[n] = code[n] < 128 ? (char)code[n] : '?';
        n++;
    }
    digits[n] = 0;
    if (n == 6 && strspn(digits, "0123456789") == 6)
    {
        unsigned int want = (unsigned int)atoi(digits);
        for (step = now / STEP - 1; step <= now / STEP + 1; step++)
        {
            if (hotp(s.key, sizeof s.key, (unsigned long long)step, 6) != want) continue;
            if (step <= s.last) return SG_REPLAY;
            matched = step;
            break;
        }
    }
    else if (n == 8)
    {
        for (i = 0; i < BACKUPS; i++)
            if (s.backups[i][0] && strcmp(s.backups[i], digits) == 0) backup = i;
    }
    if (matched < 0 && backup < 0)
    {
        /* Every fifth wrong code in a row locks verification for a while. */
        if (++fails >= MAX_FAILS) save_state(0, now + LOCK_SECONDS);
        else save_state(fails, 0);
        return SG_BADCODE;
    }
    if (!commitNow) return SG_OK;
    if (matched >= 0) s.last = matched;
    else s.backups[backup][0] = 0;
    if (save_secret(SECRET_FILE, &s) != 0) return SG_ERROR;
    if (pending) unlink(PENDING_FILE);
    save_state(0, 0);
    return SG_OK;
}

int SG_IsEnrolled(void)
{
    return access(SECRET_FILE, F_OK) == 0 ? 1 : 0;
}

int SG_EnsureAcl(void)
{
    return ensure_dir() == 0 ? SG_OK : SG_ERROR;
}

int SG_RemoveSecret(void)
{
    unlink(SECRET_FILE);
    unlink(PENDING_FILE);
    unlink(STATE_FILE);
    return SG_OK;
}

int SG_GetGuids(uint16_t *provider, int providerChars, uint16_t *filter, int filterChars)
{
    put_w(provider, providerChars, PROVIDER_GUID);
    put_w(filter, filterChars, FILTER_GUID);
    return SG_OK;
}

int DllRegisterServer(void)
{
    char path[512];
    reg_path(path, sizeof path, AUTH_KEY "Credential Providers\\" PROVIDER_GUID);
    if (mkdirs(path) != 0) return SG_ERROR;
    reg_path(path, sizeof path, AUTH_KEY "Credential Provider Filters\\" FILTER_GUID);
    return mkdirs(path) == 0 ? SG_OK : SG_ERROR;
}

int DllUnregisterServer(void)
{
    char path[512];
    int rc;
    reg_path(path, sizeof path, AUTH_KEY "Credential Providers\\" PROVIDER_GUID);
    rc = rmkey(path);
    reg_path(path, sizeof path, AUTH_KEY "Credential Provider Filters\\" FILTER_GUID);
    return rc == 0 && rmkey(path) == 0 ? SG_OK : SG_ERROR;
}
