/* Stand-in for the LOOKMR licence module (the add-in's native .xll) and the licence
 * server behind it. The server is not on this machine, so this stand-in always refuses:
 * a regular key gives ULIC_CONSISTENCY_NG, a trial ULIC_EXPIRED_TRIAL, an offline code
 * ULIC_CONSISTENCY_NG. There is no update server either. Nothing here makes a licence valid.
 * The "don't ask at startup" choice is kept in ~/.lookmr_license_invoke.
 * GetDomain gives LOOKMR_LICENSE_DOMAIN, by default this machine. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    ULIC_INVOKE_ON = 0x1, ULIC_INVOKE_OFF = 0x2, ULIC_EXPIRED_TRIAL = 0x4,
    ULIC_CONSISTENCY_NG = 0x10
};

static void InvokeFile(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.lookmr_license_invoke", home ? home : ".");
}

int GetInvoke(void)
{
    char path[1024];
    InvokeFile(path, sizeof path);
    FILE *f = fopen(path, "r");
    int off = f && fgetc(f) == '1';
    if (f) fclose(f);
    return off ? ULIC_INVOKE_OFF : ULIC_INVOKE_ON;
}

void SetInvoke(int dontAsk)
{
    char path[1024];
    InvokeFile(path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return;
    fputc(dontAsk ? '1' : '0', f);
    fclose(f);
}

int GetDomain(char *url, int size)
{
    const char *domain = getenv("LOOKMR_LICENSE_DOMAIN");
    snprintf(url, size, "%s", domain && *domain ? domain : "http://127.0.0.1:8080");
    return 1;
}

int AddInRegStatus(int invokeByUser)
{
    return !invokeByUser && GetInvoke() == ULIC_INVOKE_OFF ? ULIC_INVOKE_OFF : ULIC_INVOKE_ON;
}

int GetLatestVersionInfo(char *url, int urlSize, char *version, int versionSize) { return 0; }
int GetServerPublicFile(const char *serverPath, const char *filePath) { return 0; }

int SendDataForTrial(const char *addInVer, int addInVerLen, const char *xlVer, int xlVerLen, int processId)
{
    return ULIC_EXPIRED_TRIAL;
}

int SendDataForRegular(const char *code, int codeLen, const char *addInVer, int addInVerLen,
                       const char *xlVer, int xlVerLen, int processId)
{
    return ULIC_CONSISTENCY_NG;
}

/* The token is the FNV-1a hash of the licence code, written as 5-4-4-4-4 groups. */
void CreateOfflineAuthToken(const char *code, int codeLen, char *token, int tokenSize)
{
    static const char digits[] = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    unsigned long long h = 1469598103934665603ULL;
    char out[26];
    int n = 0;
    for (int i = 0; i < codeLen && code[i]; i++) { h ^= (unsigned char)code[i]; h *= 1099511628211ULL; }
    for (int i = 0; i < 21; i++) {
        if (i == 5 || i == 9 || i == 13 || i == 17) out[n++] = '-';
        out[n++] = digits[h % 34];
        h = h / 34 ^ (h << 7) * 31;
    }
    out[n] = '\0';
    snprintf(token, tokenSize, "%s", out);
}

int RecieveAuthenticateCode(const char *code, int codeLen, const char *authCode, int authCodeLen)
{
    return ULIC_CONSISTENCY_NG;
}

int GetACTP(void) { return 1; }
int GetRestDays(void) { return 0; }

int AccountLicenseCheck(int *ultp, const char *addInVer, int addInVerLen, const char *xlVer, int xlVerLen, int processId)
{
    *ultp = 2;
    return ULIC_EXPIRED_TRIAL;
}

int UpdateAccountInf(const char *addInVer, int addInVerLen, const char *xlVer, int xlVerLen, int processId)
{
    return ULIC_EXPIRED_TRIAL;
}

int NoUpdateAccountInf(void) { return ULIC_CONSISTENCY_NG; }
