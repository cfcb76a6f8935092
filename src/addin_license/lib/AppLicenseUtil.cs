/*
 * Defines the license states the application layer sees as distinct single-bit values, except
 * ULIC_UNEXPECTED_ERR at zero, plus ULTP, which tells regular and trial licenses apart.
 */
namespace ValneRia
{
    //アプリケーション層から見たライセンス状態
    public enum ULIC
    {
        // ReSharper disable InconsistentNaming
        ULIC_INVOKE_ON = 0x1,
        ULIC_INVOKE_OFF = 0x2,
        ULIC_EXPIRED_TRIAL = 0x4,
        ULIC_CONSISTENCY_OK = 0x8,
        ULIC_CONSISTENCY_NG = 0x10,
        ULIC_CONSISTENCY_NONE = 0x20,
        ULIC_ACCOUNT_TO_MS = 0x40,
        ULIC_ACCOUNT_TO_LU = 0x80,
        ULIC_ACCOUNT_TYPERR = 0x100,
        ULIC_ACCOUNT_DUPLICATE = 0x200,
        ULIC_CONNECTION_ERR = 0x400,
        ULIC_UNEXPECTED_ERR = 0,
    }

    internal enum ULTP
    {
        ULTP_REGULAR = 1,
        ULTP_TRIAL = 2,
    }
}
