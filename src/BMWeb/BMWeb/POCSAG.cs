/*
 * Builds one pager telegram from a dictionary of string fields and renders it as an XML fragment.
 * The constructor copies a field only when its key is present and the text parses. Otherwise the
 * property keeps its default. ToXML then writes the elements in a fixed order, with a constant
 * type value of 3.
 */
using System.Collections.Generic;

namespace PeltaZo.BosMon.Webserver
{
    class POCSAG
    {
        public POCSAG(Dictionary<string, string> data)
        {
            // char.TryParse succeeds only on a one-character string. If a key is absent or
            // unparsable, the property stays '\0', 0, null or DateTime.MinValue.
            char c;
            if (data.ContainsKey("function") && char.TryParse(data["function"], out c))
                Function = c;
            int i;
            if (data.ContainsKey("flags") && int.TryParse(data["flags"], out i))
                Flags = i;
            if (data.ContainsKey("message"))
                Message = data["message"];
            if (data.ContainsKey("address") && int.TryParse(data["address"], out i))
                Address = i;
            System.DateTime d;
            if (data.ContainsKey("time") && System.DateTime.TryParse(data["time"], out d))
                Time = d;
        }

        public char Function { get; private set; }
        public int Flags { get; private set; }
        public string Message { get; private set; }
        public int Address { get; private set; }
        public System.DateTime Time { get; private set; }

        internal string ToXML()
        {
            string xml = "<telegram>\r\n";
            xml += "<function>" + Function.ToString() + "</function>\r\n";
            xml += "<message>" + System.Web.HttpUtility.HtmlEncode(Message) + "</message>\r\n";
            xml += "<type>3</type>\r\n";
            // D7 pads the address with leading zeros to at least seven digits, so 1234 becomes
            // 0001234.
            xml += "<address>" + Address.ToString("D7") + "</address>\r\n";
            xml += "<timestamp>" + ((System.DateTimeOffset)Time).ToUnixTimeMilliseconds() + "</timestamp>\r\n";
            xml += "<flags>" + Flags + "</flags>\r\n";
            xml += "</telegram>\r\n";
            return xml;
        }
    }
}
