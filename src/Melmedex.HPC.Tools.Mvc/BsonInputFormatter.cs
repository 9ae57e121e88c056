/*
 * Turns an application/bson request body into an object of the action's parameter type. The body
 * is first copied whole into memory, then read with a BSON reader through a default Json.NET
 * serializer.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace Melmedex.HPC.Tools.Mvc
{
    /// <summary>
    /// Reads application/bson request bodies into the action's parameter type.
    /// </summary>
    public class BsonInputFormatter : InputFormatter
    {
        public BsonInputFormatter()
        {
            SupportedMediaTypes.Add("application/bson");
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            using (var body = new MemoryStream())
            {
                await context.HttpContext.Request.Body.CopyToAsync(body);
                // Rewinds the buffer after the copy; without this the reader would start at the
                // end and find no data.
                body.Position = 0;
                using (var reader = new BsonDataReader(body))
                {
                    return await InputFormatterResult.SuccessAsync(JsonSerializer.CreateDefault().Deserialize(reader, context.ModelType));
                }
            }
        }
    }
}
