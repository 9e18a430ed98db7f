/* Stand-in for DzKeyTB.dll, the key lock device's handshake library, with no device attached.
 * DZK_GetKey0 hands out a key pair, DZK_GetKey2 turns it into the pair that DzKey.dll's
 * DZK_VerifyDLL accepts. */
#include <stdlib.h>
#include <time.h>

void DZK_GetKey0(unsigned char *key0)
{
    int i;
    srand((unsigned)time(NULL));
    for (i = 0; i < 4; i++)
        key0[i] = (unsigned char)rand();
    key0[4] = (unsigned char)(key0[0] ^ key0[1] ^ key0[2] ^ key0[3] ^ 0x5A);
}

void DZK_GetKey2(unsigned char *key1_2)
{
    int i;
    for (i = 0; i < 4; i++)
        key1_2[i] = (unsigned char)~key1_2[i];
    key1_2[4] = (unsigned char)(key1_2[0] ^ key1_2[1] ^ key1_2[2] ^ key1_2[3] ^ 0xA5);
}
