/*
 * Stand-in for the native TUTK library IOTCAPIs (a device maker's library, not to be had here).
 * It holds only the two calls 003_TutkBridge/src/tutkBridge.cs makes. The device is this machine,
 * reached over the LAN: a session reports LAN mode and the remote address 127.0.0.1.
 * Built on Linux by stubs/tutk/build.sh; the program on Windows uses the real library.
 */
#include <string.h>

/* The session record as tutkBridge.st_SInfo lays it out (packed, 92 bytes). */
#pragma pack(push, 1)
struct st_SInfo
{
    unsigned char bMode; /* 0 P2P, 1 relay, 2 LAN */
    unsigned char x1;
    char szUID[21];
    char szRemoteIP[17];
    unsigned short RemotePort;
    char x2[50];
};
#pragma pack(pop)

void IOTC_Setup_LANConnection_Timeout(unsigned int nTimeout)
{
}

int IOTC_Session_Check(int nIOTCSessionID, struct st_SInfo *psSessionInfo)
{
    memset(psSessionInfo, 0, sizeof *psSessionInfo);
    psSessionInfo->bMode = 2;
    strcpy(psSessionInfo->szRemoteIP, "127.0.0.1");
    return 0;
}
