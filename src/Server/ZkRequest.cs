using Ceen;
using System.Threading.Tasks;

namespace LanleTor.Server
{
    /// <summary>
    /// Base of the handlers of the terminals' /iclock/ requests: finds the terminal by its serial
    /// number, hands it the request and answers in plain text, "OK" unless the handler says
    /// otherwise.
    /// </summary>
    abstract class ZkRequest : IHttpModule
    {
        public async Task<bool> HandleAsync(IHttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // Command queues change from one call to the next.
            response.SetNonCacheable();

            string serialNumber = Tool.GetQueryValue(request, Constants.QueryParameter_SN);
            string body = await Tool.GetBodyAsync(request);
            string responseContent = "OK";
            ZKDevice device = Global.ZKManager.DeviceRequest(serialNumber);

            if (device != null)
            {
                lock (device)
                {
                    responseContent = Handle(device, serialNumber, request, body) ?? "OK";
                }
            }

            await response.WriteAllAsync(responseContent, "text/plain");
            return true;
        }

        /// <summary>
        /// The answer to the terminal, or null for "OK".
        /// </summary>
        protected abstract string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body);
    }

    /// <summary>
    /// /iclock/cdata: a GET is the terminal's first contact; a POST carries real-time records
    /// (table rtlog) or table data, of which the palm templates (biodata) are kept.
    /// </summary>
    class ZkRequestCData : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            if (request.Method == "GET")
            {
                return "registry=ok\n" + Constants.PushSettings;
            }

            string table = Tool.GetQueryValue(request, Constants.QueryParameter_Table);

            if (table.Equals(Constants.QueryType_RtLog))
            {
                device.RtLog(body);
            }
            else if (table.Equals(Constants.QueryType_TableData) && Tool.GetQueryValue(request, Constants.QueryParameter_TableName).Equals(Constants.Table_BioData))
            {
                device.CData(body);
            }

            return null;
        }
    }

    /// <summary>
    /// /iclock/registry: registers the terminal.
    /// </summary>
    class ZkRequestRegistry : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            return "RegistryCode=" + serialNumber;
        }
    }

    /// <summary>
    /// /iclock/push: the server's settings for the terminal.
    /// </summary>
    class ZkRequestPush : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            return Constants.PushSettings;
        }
    }

    /// <summary>
    /// /iclock/getrequest: the next queued command.
    /// </summary>
    class ZkRequestGetNextMessage : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            return device.NextMessage();
        }
    }

    /// <summary>
    /// /iclock/devicecmd: the terminal's reply to a command.
    /// </summary>
    class ZkRequestResponse : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            device.Response(serialNumber, body);
            return null;
        }
    }

    /// <summary>
    /// /iclock/querydata: options, counts or table data the terminal sends in answer to a query.
    /// </summary>
    class ZkRequestQueryData : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            device.QueryData(new ZKQueryData(request, body));
            return null;
        }
    }

    /// <summary>
    /// /iclock/ping: the terminal is alive.
    /// </summary>
    class ZkRequestPing : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            return null;
        }
    }

    /// <summary>
    /// /iclock/rtdata: real-time data requests, such as the time.
    /// </summary>
    class ZkRequestRtData : ZkRequest
    {
        protected override string Handle(ZKDevice device, string serialNumber, IHttpRequest request, string body)
        {
            string result;
            device.RtData(request, out result);
            return result;
        }
    }
}
