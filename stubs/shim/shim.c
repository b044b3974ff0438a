/* A plain stand-in of the VPN driver's multi-user filter library (libshim.so), for the example.
 * It is not the filter: enabling always succeeds and the mappings are only printed.
 * Build: cc -shared -fPIC -o libshim.so shim.c */
#include <stdio.h>

int shim_mum_enable(void) { return 0; }

int shim_mum_add_mapping(const char *ip)
{
    printf("shim: add multi-user mapping for %s\n", ip);
    fflush(stdout);
    return 0;
}

int shim_mum_remove_mapping(void)
{
    printf("shim: remove multi-user mapping\n");
    fflush(stdout);
    return 0;
}
