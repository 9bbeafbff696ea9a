/* Stand-in for the card reader in front of the smart card, built by stubs/token.sh and loaded
 * by Pkcs11Signer as eTPKCS11.dll. It is linked against SoftHSM2, so every PKCS#11 call but one
 * is SoftHSM's own; the slot list shows only slots with a card in them, as a reader does:
 * SoftHSM always adds an empty, uninitialised token, whose sessions fail. */
#include <p11-kit/pkcs11.h>
#include <dlfcn.h>

CK_RV C_GetSlotList(CK_BBOOL tokenPresent, CK_SLOT_ID_PTR list, CK_ULONG_PTR count)
{
    static CK_RV (*all)(CK_BBOOL, CK_SLOT_ID_PTR, CK_ULONG_PTR);
    if (!all)
        all = (CK_RV (*)(CK_BBOOL, CK_SLOT_ID_PTR, CK_ULONG_PTR))dlsym(
            dlopen("/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_NOLOAD), "C_GetSlotList");
    CK_SLOT_ID slots[64];
    CK_ULONG n = 64, kept = 0;
    CK_RV rv = all(tokenPresent, slots, &n);
    if (rv != CKR_OK) return rv;
    for (CK_ULONG i = 0; i < n; i++)
    {
        CK_TOKEN_INFO info;
        if (C_GetTokenInfo(slots[i], &info) != CKR_OK || !(info.flags & CKF_TOKEN_INITIALIZED)) continue;
        if (list && kept < *count) list[kept] = slots[i];
        kept++;
    }
    rv = list && kept > *count ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    *count = kept;
    return rv;
}
