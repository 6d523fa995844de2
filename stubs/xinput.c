/* Stand-in for the Windows gamepad API (xinput1_4.dll), not that API: XInputGetState answers for the pads
   that SetPad has set and 1167 (not connected) for the others. Only a test calls SetPad. */
typedef struct { unsigned packet; unsigned short buttons; unsigned char left_trigger, right_trigger; short lx, ly, rx, ry; } State;
static State pads[4]; static int connected[4];
void SetPad(unsigned index, unsigned short buttons, short lx, short ly) { if (index < 4) { State s = { 0, buttons, 0, 0, lx, ly, 0, 0 }; pads[index] = s; connected[index] = 1; } }
unsigned XInputGetState(unsigned index, State *state) { if (index >= 4 || !connected[index]) return 1167; *state = pads[index]; return 0; }
