/* Stand-in for oleacc.dll: the stand-in desktop's windows offer no accessible object. */
#define E_FAIL ((int)0x80004005)

int AccessibleObjectFromWindow(long hwnd, unsigned id, void *iid, void **object)
{
    if (object) *object = 0;
    return E_FAIL;
}
