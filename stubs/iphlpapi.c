/*
 * Stand-in for iphlpapi.dll's GetTcpTable, which PortCollector imports. Built as
 * libiphlpapi.so, it reads this machine's IPv4 TCP table from /proc/net/tcp and returns it
 * laid out as MIB_TCPTABLE: the entry count, then for each row the state (a MIB_TCP_STATE
 * number), local address, local port, remote address and remote port, the addresses and ports
 * in network byte order.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50

typedef struct {
    uint32_t state, local_addr, local_port, remote_addr, remote_port;
} tcp_row;

/* Linux's state numbers (1 = ESTABLISHED ... 11 = CLOSING) mapped to MIB_TCP_STATE. */
static const uint32_t mib_state[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};

static int compare_rows(const void *a, const void *b)
{
    const tcp_row *x = a, *y = b;
    uint32_t kx[] = {ntohl(x->local_addr), ntohs(x->local_port), ntohl(x->remote_addr), ntohs(x->remote_port)};
    uint32_t ky[] = {ntohl(y->local_addr), ntohs(y->local_port), ntohl(y->remote_addr), ntohs(y->remote_port)};
    for (int i = 0; i < 4; i++)
        if (kx[i] != ky[i])
            return kx[i] < ky[i] ? -1 : 1;
    return 0;
}

/* Reads /proc/net/tcp into a new array; returns the row count, or -1 when it can't be read. */
static int read_rows(tcp_row **rows)
{
    FILE *f = fopen("/proc/net/tcp", "r");
    char line[512];
    int count = 0, size = 0;
    *rows = NULL;
    if (f == NULL || fgets(line, sizeof line, f) == NULL) {
        if (f != NULL)
            fclose(f);
        return -1;
    }
    while (fgets(line, sizeof line, f) != NULL) {
        unsigned la, lp, ra, rp, st;
        if (sscanf(line, " %*d: %8x:%4x %8x:%4x %2x", &la, &lp, &ra, &rp, &st) != 5)
            continue;
        if (count == size) {
            size = size ? size * 2 : 64;
            *rows = realloc(*rows, size * sizeof(tcp_row));
        }
        /* /proc keeps addresses as stored (already network order) and ports in host order. */
        (*rows)[count].state = st < sizeof mib_state / sizeof mib_state[0] ? mib_state[st] : 0;
        (*rows)[count].local_addr = la;
        (*rows)[count].local_port = htons(lp);
        (*rows)[count].remote_addr = ra;
        (*rows)[count].remote_port = htons(rp);
        count++;
    }
    fclose(f);
    return count;
}

int GetTcpTable(void *table, uint32_t *size, int order)
{
    tcp_row *rows;
    int count;
    uint32_t needed;
    if (size == NULL)
        return ERROR_INVALID_PARAMETER;
    count = read_rows(&rows);
    if (count < 0)
        return ERROR_NOT_SUPPORTED;
    needed = sizeof(uint32_t) + count * sizeof(tcp_row);
    if (table == NULL || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (order)
        qsort(rows, count, sizeof(tcp_row), compare_rows);
    *(uint32_t *)table = count;
    if (count > 0)
        memcpy((char *)table + sizeof(uint32_t), rows, count * sizeof(tcp_row));
    free(rows);
    return NO_ERROR;
}
