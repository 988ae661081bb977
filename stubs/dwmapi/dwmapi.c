/*
 * Stand-in for dwmapi, for Mono on Linux, which loads this file as libdwmapi.so from beside the
 * program. This host has no desktop compositor to ask, so window attributes are taken and S_OK
 * comes back.
 */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return 0; }
