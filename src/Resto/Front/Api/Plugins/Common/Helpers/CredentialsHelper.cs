/*
 * Gets the credentials that order edits are submitted with from the host's operation service.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(IOperationService operationService)
        {
            return operationService.GetDefaultCredentials();
        }
    }
}
