/* Stand-in for the mouse queries of Native.BeginDrag (user32.dll): the buttons are not swapped and
   none is held, so no drag starts. Mono finds it as libuser32.so beside the exe. */
int GetSystemMetrics(int index)
{
    return 0;
}

short GetAsyncKeyState(int key)
{
    return 0;
}
