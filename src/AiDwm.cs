/*
 * Sets one compositor attribute on a window handle through a native DWM call.
 */
using System.Runtime.InteropServices;

public static class AiDwm
{
[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
public static extern int DwmSetWindowAttribute(nint h, int attribute, ref int value, int size);

public static void Round(nint h)
{
int preference = 2;
// Four is the byte size of the int passed by reference.
DwmSetWindowAttribute(h, 33, ref preference, 4);
}
}
