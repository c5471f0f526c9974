// Stand-in for the two servers that the consent form talks to and that can't be had here:
// Dynamics CRM's organization service (SOAP 1.1, the SDK's own data contracts) and the guest
// REST API. It is not either real service: it answers only the calls the site makes, from the
// records in crm.json and guests.json, and keeps the guests' changes in memory until it stops.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    static class Program
    {
        const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        const string ServicesNs = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";
        static JObject crm, guestData;
        static readonly HashSet<string> tokens = new HashSet<string>();

        static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            crm = JObject.Parse(File.ReadAllText(Path.Combine(dir, "crm.json")));
            guestData = JObject.Parse(File.ReadAllText(Path.Combine(dir, "guests.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5081/");
            listener.Start();
            Console.WriteLine("stand-ins listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    // Unlike the real organization service, which rejects a call that lacks a
                    // valid access token, this stub reads no Authorization header on CRM calls.
                    if (ctx.Request.Url.AbsolutePath.StartsWith("/XRMServices/"))
                        Crm(ctx);
                    else
                        Guests(ctx);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // Any failure answers as plain text with status 500, whereas the real service
                    // answers with a SOAP fault that the SDK client raises as a FaultException.
                    Reply(ctx, 500, "text/plain", ex.Message);
                }
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static DataContractSerializer Serializer(Type type, string name, string ns)
        {
            var dictionary = new XmlDictionary();
            return new DataContractSerializer(type, new DataContractSerializerSettings
            {
                RootName = dictionary.Add(name),
                RootNamespace = dictionary.Add(ns),
                DataContractResolver = new KnownTypesResolver()
            });
        }

        // The operation is the last part of the SOAPAction; its argument is the body's call's
        // first child, and its answer goes back as <{Operation}Response><{Operation}Result>.
        static void Crm(HttpListenerContext ctx)
        {
            string operation = ctx.Request.Headers["SOAPAction"].Trim('"').Split('/').Last();
            XElement argument = XDocument.Load(ctx.Request.InputStream).Root.Element(XName.Get("Body", SoapNs)).Elements().First().Elements().First();
            object argumentValue = Serializer(operation == "Execute" ? typeof(OrganizationRequest) : typeof(QueryBase), argument.Name.LocalName, argument.Name.NamespaceName).ReadObject(argument.CreateReader());
            object result;
            Type resultType;
            if (operation == "RetrieveMultiple")
            {
                result = RetrieveMultiple((QueryExpression)argumentValue);
                resultType = typeof(EntityCollection);
            }
            else if (operation == "Execute" && ((OrganizationRequest)argumentValue).RequestName == "RetrieveAttribute")
            {
                result = RetrieveAttribute((OrganizationRequest)argumentValue);
                resultType = typeof(OrganizationResponse);
            }
            else
            {
                // Other operations and requests fail here, while the real service also serves
                // Retrieve, Create, Update and further Execute requests.
                throw new NotSupportedException(operation + " is not served by this stand-in");
            }
            var output = new MemoryStream();
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(output, new UTF8Encoding(false), false))
            {
                writer.WriteStartElement("s", "Envelope", SoapNs);
                writer.WriteStartElement("s", "Body", SoapNs);
                writer.WriteStartElement(operation + "Response", ServicesNs);
                Serializer(resultType, operation + "Result", ServicesNs).WriteObject(writer, result);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            Reply(ctx, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetString(output.ToArray()));
        }

        static EntityCollection RetrieveMultiple(QueryExpression query)
        {
            // Only Equal conditions of the top filter count here, all joined by AND whatever its
            // FilterOperator. The real service applies every operator, nested filters, link
            // entities and paging, all of which this stub ignores.
            IEnumerable<JObject> records = ((JArray)crm[query.EntityName] ?? new JArray()).Cast<JObject>()
                .Where(r => query.Criteria.Conditions.All(c => c.Operator != ConditionOperator.Equal || Convert.ToString(c.Values[0]) == (string)r[c.AttributeName]));
            foreach (OrderExpression order in query.Orders.Reverse())
            {
                // Sorts by the values' text, so numbers and dates order as strings, unlike the
                // real service, which sorts by the attribute's type.
                records = order.OrderType == OrderType.Ascending ? records.OrderBy(r => (string)r[order.AttributeName]) : records.OrderByDescending(r => (string)r[order.AttributeName]);
            }
            var collection = new EntityCollection { EntityName = query.EntityName };
            foreach (JObject record in records)
            {
                var entity = new Entity(query.EntityName, new Guid((string)record["id"]));
                foreach (JProperty attribute in record.Properties().Where(a => a.Name != "id" && (query.ColumnSet.AllColumns || query.ColumnSet.Columns.Contains(a.Name))))
                {
                    // Each value is the raw JSON value, such as a string or a long, where the real
                    // service returns typed values such as OptionSetValue or EntityReference.
                    entity[attribute.Name] = ((JValue)attribute.Value).Value;
                }
                collection.Entities.Add(entity);
            }
            return collection;
        }

        static RetrieveAttributeResponse RetrieveAttribute(OrganizationRequest request)
        {
            string entityName = (string)request.Parameters["EntityLogicalName"], attributeName = (string)request.Parameters["LogicalName"];
            var optionSet = (JObject)crm["optionsets"][entityName + "." + attributeName];
            // Labels are the option names, in LCID 1033 only, while real metadata carries a label
            // for each installed language.
            var options = new OptionMetadataCollection(optionSet.Properties().Select(o => new OptionMetadata(new Label(new LocalizedLabel(o.Name, 1033), new[] { new LocalizedLabel(o.Name, 1033) }), (int)o.Value)).ToList());
            var response = new RetrieveAttributeResponse();
            response.Results["AttributeMetadata"] = new PicklistAttributeMetadata { LogicalName = attributeName, OptionSet = new OptionSetMetadata(options) };
            return response;
        }

        // Paths: POST <loginPath>?tenantid=..., then /v3.0/guests/{id}/read... and
        // /v3.0/guests/{email}/updatecommunicationprefcrm/{comPrefId} or .../communicationprefs.
        static void Guests(HttpListenerContext ctx)
        {
            HttpListenerRequest request = ctx.Request;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == (string)guestData["loginPath"])
            {
                JObject signIn = JObject.Parse(body);
                if (!guestData["clients"].Any(c => (string)c["tenantId"] == request.QueryString["tenantid"] && (string)c["clientId"] == (string)signIn["clientId"] && (string)c["clientSecret"] == (string)signIn["clientSecret"]))
                {
                    Reply(ctx, 401, "application/json", "{\"message\":\"invalid client\"}");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                Reply(ctx, 200, "application/json", JsonConvert.SerializeObject(token));
                return;
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                Reply(ctx, 401, "application/json", "{\"message\":\"unauthorized\"}");
                return;
            }
            string[] segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string operation = segments.Length > 3 ? segments[3] : "";
            JObject guest = guestData["guests"].Cast<JObject>().FirstOrDefault(g => segments.Length > 3 && (operation.StartsWith("read") ? (string)g["id"] : (string)g["profile"]["email"]) == segments[2]);
            if (guest == null)
            {
                Reply(ctx, 404, "application/json", "{\"message\":\"guest not found\"}");
                return;
            }
            var preferences = (JArray)guest["communicationPreferencesVO"];
            if (request.HttpMethod == "GET" && operation == "readguestprofiledata")
            {
                Reply(ctx, 200, "application/json", guest["profile"].ToString());
                return;
            }
            if (request.HttpMethod == "PUT" && operation == "updatecommunicationprefcrm" && segments.Length > 4)
            {
                JObject preference = preferences.Cast<JObject>().FirstOrDefault(p => (string)p["comPrefId"] == segments[4]);
                if (preference == null)
                {
                    Reply(ctx, 404, "application/json", "{\"message\":\"preference not found\"}");
                    return;
                }
                preference.Merge(JObject.Parse(body));
            }
            else if (request.HttpMethod == "POST" && operation == "communicationprefs")
            {
                foreach (JObject created in JObject.Parse(body)["communicationPreferencesIO"])
                {
                    created["comPrefId"] = Guid.NewGuid().ToString();
                    preferences.Add(created);
                }
            }
            else if (!(request.HttpMethod == "GET" && operation == "readguestcommunicationprefv2"))
            {
                Reply(ctx, 404, "application/json", "{\"message\":\"no such call\"}");
                return;
            }
            Reply(ctx, 200, "application/json", new JObject { ["communicationPreferencesVO"] = preferences }.ToString());
        }
    }
}
