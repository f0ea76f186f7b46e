/*
 * Stand-in, not the maker's code: the registry values the advapi32 stand-in keeps in memory
 * (see standin.h), by value name.
 */
#include "standin.h"

#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define MAX_VALUES 32

static pthread_mutex_t regLock = PTHREAD_MUTEX_INITIALIZER;
static char *names[MAX_VALUES];
static unsigned char *datas[MAX_VALUES];
static int lens[MAX_VALUES], nValues;

void standin_reg_set(const char *name, const void *data, int len)
{
    int i;
    pthread_mutex_lock(&regLock);
    for (i = 0; i < nValues && strcmp(names[i], name) != 0; i++)
        ;
    if (i == nValues && nValues < MAX_VALUES)
        names[nValues++] = strdup(name);
    else
        free(datas[i]);
    if (i < MAX_VALUES)
    {
        datas[i] = malloc(len > 0 ? len : 1);
        memcpy(datas[i], data, len);
        lens[i] = len;
    }
    pthread_mutex_unlock(&regLock);
}

int standin_reg_get(const char *name, void *buf, int max)
{
    int i, n = -1;
    pthread_mutex_lock(&regLock);
    for (i = 0; i < nValues; i++)
        if (strcmp(names[i], name) == 0)
        {
            n = lens[i] < max ? lens[i] : max;
            memcpy(buf, datas[i], n);
            break;
        }
    pthread_mutex_unlock(&regLock);
    return n;
}
