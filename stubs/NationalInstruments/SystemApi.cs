// Stand-in for the system configuration library: the error codes that the software page maps the
// results of updates to.
namespace NationalInstruments.SystemApi
{
    public enum mxSysErrorCode
    {
        Success = 0,
        DiskFull = -2147418110,
        DownloadError = -2147418111,
        ExecutionFailure = -2147418112,
        InstallationCorrupt = -2147418113,
        IOError = -2147418114,
    }

    public enum HRESULT
    {
        SIWS_E_INVALIDOPERATION = -2147418200,
    }
}
