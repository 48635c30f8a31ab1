/*
 * Declares a contract for checking a port number on its own and against a requesting settings
 * object.
 */
using NationalInstruments.Config;
using NationalInstruments.Web.WebServerConfig;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public interface IPortInputValidator
    {
        bool IsPortValid(int value);
        bool DoesPortConflict(int value, SharedWebServerSettings requestor);
    }
}
