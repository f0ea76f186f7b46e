/* Stand-in, not the maker's code: the MVP SDK over a socket (secure replies); see MVPSdk.h. */
#define MVP_SOCKET 1
#define MVP_SECURE 1
#include "MVPSdk.h"
