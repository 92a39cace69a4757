/* Stand-in for the Windows CryptUI.dll certificate dialog: CryptUIDlgViewCertificate shows
   nothing, reports that no property changed and answers TRUE. Built into libCryptUI.so, which
   Mono loads for [DllImport("CryptUI.dll")]. */
int CryptUIDlgViewCertificate(void *pCertViewInfo, int *pfPropertiesChanged)
{
    if (pfPropertiesChanged)
        *pfPropertiesChanged = 0;
    return 1;
}
