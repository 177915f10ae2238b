/*
 * Status codes are bit sets: the top bit flags failure, the next success, and low bits add detail,
 * combined with OR.
 */
namespace Abducted
{
    static class dtStatus
    {
        public const uint DT_FAILURE = 1u << 31;
        public const uint DT_SUCCESS = 1u << 30;
        public const uint DT_WRONG_MAGIC = 1 << 0;
        public const uint DT_WRONG_VERSION = 1 << 1;
        public const uint DT_INVALID_PARAM = 1 << 3;

        public static bool dtStatusFailed(uint status)
        {
            return (status & DT_FAILURE) != 0;
        }
    }
}
