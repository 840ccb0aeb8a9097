/*
 * Ceen HTTP module that reads a serial number and request type from the incoming request, lets
 * Global.ZKManager answer it, and writes the answer back as uncached plain text. A request that
 * cannot be parsed gets the RequestNotImplemented result code instead.
 */
using Ceen;
using System;
using System.Threading.Tasks;

namespace LanleTor.Server
{
    class SolnovanRequest :IHttpModule
    {
        public async Task<bool> HandleAsync(IHttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            response.SetNonCacheable();

            string serialNumber = string.Empty;
            SolnovanType type = SolnovanType.Unknown;
            string responseContent = string.Empty;

            if (Tool.ToSolnovanRequestParameters(request, out serialNumber, out type))
            {
                responseContent = await Global.ZKManager.SolnovanRequest(serialNumber, type, request);
            }
            else
            {
                responseContent = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.RequestNotImplemented);
            }
            
            await response.WriteAllAsync(responseContent, "text/plain");
            // Returning true tells Ceen this module has handled the request.
            return true;
        }
    }
}
