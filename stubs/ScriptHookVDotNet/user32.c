/* Stand-in for user32.dll's GetAsyncKeyState, which has no library under Mono (Mono maps
 * "user32.dll" to this libuser32.so). It reports the keys the game stand-in holds down;
 * the host sets them through SetAsyncKeyState. */
static short keys[256];

short GetAsyncKeyState(int vk) { return vk >= 0 && vk < 256 ? keys[vk] : 0; }

void SetAsyncKeyState(int vk, int down) { if (vk >= 0 && vk < 256) keys[vk] = down ? (short)0x8000 : 0; }
