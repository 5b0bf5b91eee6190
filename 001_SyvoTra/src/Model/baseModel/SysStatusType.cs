/*
 * Names device status codes, each given an explicit number from 101 to 508; because the numbers
 * are set explicitly, members can be reordered or added without shifting existing values.
 */
namespace SyvoTra.Model.baseModel
{
    public enum SysStatusType
    {
        NORMAL = 201,
        FAN_FAIL = 501,
        ETH_FAIL = 407,
        FW_UPGRADE = 401,
        NO_CLIAMED = 101,
        SER_OK_CLIENT_ACCESS = 202,
        POWER_OFF = 402,
        RAID1_REBUILDING = 403,
        USB_BACKUP_DL = 404,
        HDD_FAIL_2 = 505,
        S_HDD_FAIL_1_RIGHT = 506,
        S_HDD_FAIL_1_LEFT = 507,
        PREPARE_POWER_OFF = 203,
        DEVICE_REPLICATE = 405,
        MIRROR_REPLICATE = 406,
        S_HDD_UMOUNT = 508
    }
}
