/*
 * Captures one query-data push: the type, serial number and table name come from the query string,
 * each empty when missing, and the body is kept as received.
 */
namespace LanleTor.Server
{
    /// <summary>
    /// Data a terminal pushes on /iclock/querydata in answer to a query.
    /// </summary>
    class ZKQueryData
    {
        internal string Type { get; private set; }

        internal string SerialNumber { get; private set; }

        internal string TableName { get; private set; }

        internal string Body { get; private set; }

        internal ZKQueryData(Ceen.IHttpRequest request, string body)
        {
            this.Type = Tool.GetQueryValue(request, Constants.QueryParameter_Type);
            this.SerialNumber = Tool.GetQueryValue(request, Constants.QueryParameter_SN);
            this.TableName = Tool.GetQueryValue(request, Constants.QueryParameter_TableName);
            // A null body becomes empty, so readers never get null.
            this.Body = body ?? string.Empty;
        }
    }
}
