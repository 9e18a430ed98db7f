/* Stand-in for DzKeyLockDecryptDate.dll. The text is encoded with the key (each byte XORed with
 * the key's bytes in turn) and written as hexadecimal into the caller's buffer; the callers hand
 * over 255 characters. The licence-file reader always refuses: no key file can be made. */
#include <stdio.h>
#include <string.h>

#define RET_MAX 255

static void encode(const char *str, const char *key, char *ret)
{
    size_t klen = strlen(key), i, n = 0;
    for (i = 0; str[i] != '\0' && n + 2 < RET_MAX; i++, n += 2)
        sprintf(ret + n, "%02X", (unsigned char)(str[i] ^ (klen ? key[i % klen] : 0)));
    ret[n] = '\0';
}

int EncryptPassword(const char *str, const char *key, char *ret)
{
    encode(str, key, ret);
    return 1;
}

int DecryptPassword(const char *str, const char *key, char *ret)
{
    size_t klen = strlen(key), i;
    unsigned int b;
    for (i = 0; str[2 * i] != '\0' && str[2 * i + 1] != '\0' && i + 1 < RET_MAX; i++) {
        if (sscanf(str + 2 * i, "%2X", &b) != 1)
            break;
        ret[i] = (char)(b ^ (klen ? (unsigned char)key[i % klen] : 0));
    }
    ret[i] = '\0';
    return 1;
}

int EncodeKeyLock(const char *str, const char *key, int gaptime, char *ret)
{
    char text[RET_MAX];
    snprintf(text, sizeof text, "%s|%d", str, gaptime);
    encode(text, key, ret);
    return 1;
}

int GetEncodeFile(const char *filename, char *keylock, char *macaddr)
{
    return 0;
}
