/* Stand-in for Windows' user32.dll, which this machine lacks: ControlsForm asks GetAsyncKeyState whether the
 * right-hand Shift, Ctrl or Alt is held. The keyboard is a device, so this answers "not held" (0) for every
 * key, and ControlsForm then names the left-hand key. Built into libuser32.so by stubs/with-stubs. */
short GetAsyncKeyState(int vk) {
    (void)vk;
    return 0;
}
