/*
 * Stand-in, not the maker's code: posts a window message to a WinForms window of the running
 * program, as the native SDKs post theirs with user32 on Windows. Here the message goes into
 * Mono's own WinForms queue through its internal XplatUI.PostMessage(IntPtr, Msg, IntPtr, IntPtr),
 * found at run time with Mono's embedding API (no Mono headers or link flags needed). Works inside
 * a P/Invoke call and from any thread; the window receives the message in WndProc during
 * Application.DoEvents().
 */
#include "standin.h"

#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>

typedef void *(*fn_root_domain)(void);
typedef void *(*fn_thread_attach)(void *domain);
typedef void *(*fn_image_loaded)(const char *name);
typedef void *(*fn_class_from_name)(void *image, const char *ns, const char *name);
typedef void *(*fn_method_from_name)(void *klass, const char *name, int nArgs);
typedef void *(*fn_runtime_invoke)(void *method, void *obj, void **params, void **exc);
typedef void *(*fn_object_unbox)(void *obj);

int standin_post(void *hwnd, int msg, long wParam, long lParam)
{
    static void *postMessage;
    static void *lastDomain;
    fn_root_domain rootDomain = (fn_root_domain)dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    fn_root_domain currentDomain = (fn_root_domain)dlsym(RTLD_DEFAULT, "mono_domain_get");
    fn_thread_attach threadAttach = (fn_thread_attach)dlsym(RTLD_DEFAULT, "mono_thread_attach");
    fn_runtime_invoke invoke = (fn_runtime_invoke)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    fn_object_unbox unbox = (fn_object_unbox)dlsym(RTLD_DEFAULT, "mono_object_unbox");
    void *exc = NULL, *result, *args[4];
    intptr_t h = (intptr_t)hwnd, w = (intptr_t)wParam, l = (intptr_t)lParam;
    int32_t m = msg;
    void *domain;

    if (rootDomain == NULL || currentDomain == NULL || threadAttach == NULL || invoke == NULL || unbox == NULL)
        return 0;
    /* The caller's application domain (a test runner may run the program in its own), which a
     * thread of the stand-in takes from the last call made from a managed thread. */
    domain = currentDomain();
    if (domain != NULL)
        lastDomain = domain;
    threadAttach(lastDomain != NULL ? lastDomain : rootDomain());
    if (postMessage == NULL)
    {
        fn_image_loaded imageLoaded = (fn_image_loaded)dlsym(RTLD_DEFAULT, "mono_image_loaded");
        fn_class_from_name classFromName = (fn_class_from_name)dlsym(RTLD_DEFAULT, "mono_class_from_name");
        fn_method_from_name methodFromName = (fn_method_from_name)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        void *image = imageLoaded("System.Windows.Forms");
        void *klass = image != NULL ? classFromName(image, "System.Windows.Forms", "XplatUI") : NULL;
        if (klass == NULL)
            return 0;
        postMessage = methodFromName(klass, "PostMessage", 4);
        if (postMessage == NULL)
            return 0;
    }
    args[0] = &h;
    args[1] = &m;
    args[2] = &w;
    args[3] = &l;
    result = invoke(postMessage, NULL, args, &exc);
    return exc == NULL && result != NULL && *(unsigned char *)unbox(result) != 0;
}
