/* Stand-in, not the maker's code: the MVP SDK over a socket (ascii replies); see MVPSdk.h. */
#define MVP_SOCKET 1
#define MVP_SECURE 0
#include "MVPSdk.h"
