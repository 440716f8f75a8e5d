// Stand-in for the manual audit web API that the monitoring service posts audit counts to
// (ManulAuditValidatePath + "api/InsertUpdateAuditTransaction"). It keeps the counts in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;

namespace AuditApi
{
    public class Program
    {
        /// <summary>
        /// The prefix is the first argument, http://localhost:5080/ when none is given; the
        /// service's ManulAuditValidatePath must point at it.
        /// </summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            var counts = new Dictionary<(int, int, string), (int, int)>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Audit API stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 404;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/InsertUpdateAuditTransaction")
                {
                    try
                    {
                        JsonElement body = JsonDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).RootElement;
                        var key = (body.GetProperty("HOTollZoneID").GetInt32(), body.GetProperty("PlazaID").GetInt32(), body.GetProperty("TDateTime").GetString());
                        var value = (body.GetProperty("AuditCount").GetInt32(), body.GetProperty("SIAuditcount").GetInt32());
                        string action = counts.ContainsKey(key) ? "Updated" : "Inserted";
                        counts[key] = value;
                        Console.WriteLine($"{action} HOTollZoneID={key.Item1}, PlazaID={key.Item2}, TDateTime={key.Item3}, AuditCount={value.Item1}, SIAuditcount={value.Item2}");
                        status = 200;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Rejected a body it can't read: " + ex.Message);
                        status = 400;
                    }
                }
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        }
    }
}
