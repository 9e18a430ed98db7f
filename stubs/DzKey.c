/* Stand-in for DzKey.dll, the key lock device, with no device attached: the DLL handshake
 * completes, but no key is ever connected, verified or read. */

int DZK_GetKey(const unsigned char *key1)
{
    return key1[4] == (unsigned char)(key1[0] ^ key1[1] ^ key1[2] ^ key1[3] ^ 0x5A);
}

int DZK_VerifyDLL(const unsigned char *key2)
{
    return key2[4] == (unsigned char)(key2[0] ^ key2[1] ^ key2[2] ^ key2[3] ^ 0xA5);
}

int DKZ_IsConnected(int id)
{
    return 0;
}

int DZK_VerifyAll(int id)
{
    return 0;
}

int DZK_ReadRom(int id, int adrs, char *dat, int len)
{
    return 0;
}
