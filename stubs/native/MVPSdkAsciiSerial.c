/* Stand-in, not the maker's code: the MVP SDK over a serial port (ascii replies); see MVPSdk.h. */
#define MVP_SOCKET 0
#define MVP_SECURE 0
#include "MVPSdk.h"
