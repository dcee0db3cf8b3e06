/*
 * Stand-in for the scanner maker's native ZBCR library: it holds only what Program.cs calls,
 * ZBCR_Open and ZBCR_Close. The scanner is the port named by the setting ZBCR_PORT (a serial
 * device, a pseudo-terminal, a FIFO or a plain file). A thread reads it, and each decode, ended
 * by CR or LF, goes to the callback without its line end.
 */
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

#define ZBCR_SUCCESS 1
#define ZBCR_DEVICE_NOT_FOUND -5

typedef void (*CALL_BACK_DATA)(void *dataPtr, uint32_t length, uint32_t userdata);

typedef struct
{
    int16_t portNo;
    uint32_t baudRate;
} PortParam;

static int port = -1;
static volatile int stopping;
static pthread_t reader;
static CALL_BACK_DATA readData;
static uint32_t readUserdata;

static speed_t Speed(uint32_t baudRate)
{
    switch (baudRate)
    {
    case 9600: return B9600;
    case 19200: return B19200;
    case 38400: return B38400;
    case 57600: return B57600;
    default: return B115200;
    }
}

static void *ReadPort(void *unused)
{
    unsigned char line[4096], buf[256];
    uint32_t len = 0;
    (void)unused;
    while (!stopping)
    {
        struct pollfd p = { port, POLLIN, 0 };
        if (poll(&p, 1, 100) <= 0)
            continue;
        ssize_t n = read(port, buf, sizeof buf);
        if (n <= 0)
        {
            // The end of a plain file, or nothing yet: wait for more to be written.
            usleep(100000);
            continue;
        }
        for (ssize_t i = 0; i < n; i++)
        {
            if (buf[i] == '\r' || buf[i] == '\n')
            {
                if (len > 0)
                    readData(line, len, readUserdata);
                len = 0;
            }
            else if (len < sizeof line)
                line[len++] = buf[i];
        }
    }
    return NULL;
}

int ZBCR_Open(const PortParam *pParam, CALL_BACK_DATA pfnReadData, uint32_t userdata)
{
    const char *path = pParam->portNo == -1 ? getenv("ZBCR_PORT") : NULL;
    if (path == NULL)
        return ZBCR_DEVICE_NOT_FOUND;
    // Read and write keeps a FIFO open when its writers close; a read-only file opens read-only.
    port = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (port < 0)
        port = open(path, O_RDONLY | O_NOCTTY | O_NONBLOCK);
    if (port < 0)
        return ZBCR_DEVICE_NOT_FOUND;

    struct termios tio;
    if (tcgetattr(port, &tio) == 0)
    {
        cfmakeraw(&tio);
        cfsetspeed(&tio, Speed(pParam->baudRate));
        tcsetattr(port, TCSANOW, &tio);
    }

    readData = pfnReadData;
    readUserdata = userdata;
    stopping = 0;
    pthread_create(&reader, NULL, ReadPort, NULL);
    return ZBCR_SUCCESS;
}

int ZBCR_Close(void)
{
    if (port < 0)
        return ZBCR_SUCCESS;
    stopping = 1;
    pthread_join(reader, NULL);
    close(port);
    port = -1;
    return ZBCR_SUCCESS;
}
