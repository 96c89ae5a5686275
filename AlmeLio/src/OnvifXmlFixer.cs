/*
 * Adds missing namespace declarations to SOAP responses whose element prefixes are used without
 * being bound. FixXml finds the first prefixed Envelope element and gathers prefixes seen in
 * element tags and in prefixed values. Each prefix not already declared in the Envelope start tag
 * gets a declaration from the known-prefix table, or a synthetic URI built from the prefix. The
 * input comes back unchanged when it is blank, has no Envelope, or needs nothing added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class OnvifXmlFixer
{
    // Matches: <prefix:tag, </prefix:tag, or attribute values/names like s1:id="..."
    private static readonly Regex TagPrefixRegex = new(
        @"<\/?([a-zA-Z_][a-zA-Z0-9_-]*):",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the prefix of a qualified name that follows a double quote or colon, such as tt in
    /// type="tt:Profile", so prefixes used only inside attribute values are declared as well.
    /// </summary>
    private static readonly Regex AttributeValuePrefixRegex = new(
        @"[:""]([a-zA-Z_][a-zA-Z0-9_-]*):[a-zA-Z_][a-zA-Z0-9_-]*\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Takes any prefix before Envelope, ignoring case, and requires whitespace or '&gt;' after it,
    /// so longer names such as EnvelopeX do not match.
    /// </summary>
    private static readonly Regex EnvelopeRegex = new(
        @"<([a-zA-Z0-9_-]+):Envelope[\s>]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Broad fallback namespaces (partial but covers most common ONVIF usage)
    private static readonly Dictionary<string, string> KnownNamespaces = new(StringComparer.OrdinalIgnoreCase)
    {
        ["soap"] = "http://schemas.xmlsoap.org/soap/envelope/",
        ["SOAP-ENV"] = "http://www.w3.org/2003/05/soap-envelope",
        ["env"] = "http://www.w3.org/2003/05/soap-envelope",
        ["s"] = "http://www.w3.org/2003/05/soap-envelope",

        ["xsi"] = "http://www.w3.org/2001/XMLSchema-instance",
        ["xsd"] = "http://www.w3.org/2001/XMLSchema",
        ["wsa"] = "http://schemas.xmlsoap.org/ws/2004/08/addressing",
        ["wsdd"] = "http://schemas.xmlsoap.org/ws/2005/04/discovery",
        ["chan"] = "http://schemas.microsoft.com/ws/2005/02/duplex",
        ["wsa5"] = "http://www.w3.org/2005/08/addressing",
        ["xmime"] = "http://www.w3.org/2005/05/xmlmime",
        ["xop"] = "http://www.w3.org/2004/08/xop/include",
        ["wsrfbf"] = "http://docs.oasis-open.org/wsrf/bf-2",
        ["wstop"] = "http://docs.oasis-open.org/wsn/t-1",
        ["wsrfr"] = "http://docs.oasis-open.org/wsrf/r-2",
        ["wsnt"] = "http://docs.oasis-open.org/wsn/b-2",
        ["c14n"] = "http://www.w3.org/2001/10/xml-exc-c14n#",
        ["wsu"] = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd",
        ["xenc"] = "http://www.w3.org/2001/04/xmlenc#",
        ["wsc"] = "http://schemas.xmlsoap.org/ws/2005/02/sc",
        ["ds"] = "http://www.w3.org/2000/09/xmldsig#",
        ["wsse"] = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",

        ["tt"] = "http://www.onvif.org/ver10/schema",
        ["tdn"] = "http://www.onvif.org/ver10/network/wsdl",
        ["tds"] = "http://www.onvif.org/ver10/device/wsdl",
        ["tev"] = "http://www.onvif.org/ver10/events/wsdl",
        ["tmd"] = "http://www.onvif.org/ver10/deviceIO/wsdl",
        ["trt"] = "http://www.onvif.org/ver10/media/wsdl",
        ["ter"] = "http://www.onvif.org/ver10/error",
        ["tns1"] = "http://www.onvif.org/ver10/topics",
        ["tan"] = "http://www.onvif.org/ver20/analytics/wsdl",
        ["timg"] = "http://www.onvif.org/ver20/imaging/wsdl",
        ["tptz"] = "http://www.onvif.org/ver20/ptz/wsdl",
        ["trt2"] = "http://www.onvif.org/ver20/media/wsdl",
        ["tr2"] = "http://www.onvif.org/ver20/media/wsdl",
        ["tls"] = "http://www.onvif.org/ver10/display/wsdl",
        ["tse"] = "http://www.onvif.org/ver10/search/wsdl",
        ["tnsptz"] = "http://www.onvif.org/ver20/ptz/wsdl",
        ["tad"] = "http://www.onvif.org/ver10/analyticsdevice/wsdl",
        ["ttr"] = "http://www.onvif.org/ver10/thermal/wsdl",
        ["axt"] = "http://www.onvif.org/ver10/accesscontrol/wsdl",
        ["trc"] = "http://www.onvif.org/ver10/recording/wsdl",
        ["trp"] = "http://www.onvif.org/ver10/replay/wsdl",
        ["trv"] = "http://www.onvif.org/ver10/receiver/wsdl",
        ["tpv"] = "http://www.onvif.org/ver10/provisioning/wsdl",
        ["tac"] = "http://www.onvif.org/ver10/accesscontrol/wsdl",
        ["tdc"] = "http://www.onvif.org/ver10/doorcontrol/wsdl",
        ["thc"] = "http://www.onvif.org/ver10/hcdevice/wsdl",
        ["tup"] = "http://www.onvif.org/ver10/uplink/wsdl",
        ["tcv"] = "http://www.onvif.org/ver10/compression/wsdl",
        ["tqv"] = "http://www.onvif.org/ver10/pacs/wsdl",
        ["da"] = "http://www.onvif.org/ver20/analytics/rad/wsdl",
        ["tpt"] = "http://www.onvif.org/ver10/ptz/wsdl",
        ["fmd"] = "http://www.onvif.org/ver10/face/wsdl",
        ["aoi"] = "http://www.onvif.org/ver10/actionengine/wsdl",
        ["pt"] = "http://www.onvif.org/ver10/pacs/wsdl",
        ["tar"] = "http://www.onvif.org/ver10/accessrules/wsdl",
        ["tcr"] = "http://www.onvif.org/ver10/credential/wsdl",
        ["tsm"] = "http://www.onvif.org/ver10/schedule/wsdl",
        ["trem"] = "http://www.onvif.org/ver10/radiometry/wsdl",
        ["ewsd"] = "http://www.onvifext.com/onvif/ext/ver10/wsdl",
        ["exsd"] = "http://www.onvifext.com/onvif/ext/ver10/schema",
        ["hikwsd"] = "http://www.onvifext.com/onvif/ext/ver10/wsdl",
        ["hikxsd"] = "http://www.onvifext.com/onvif/ext/ver10/schema",
        ["tnshik"] = "http://www.hikvision.com/2011/event/topics",
        ["tns"] = "http://www.onvif.org/ver10/schema",
        ["hdvns"] = "http://www.hikvision.com/networksans",

        ["xmns"] = "http://www.xms.com/onvif/ext/ver10/schema",
        ["onvif"] = "http://www.onvif.org/ver10/schema",
        ["xaddr"] = "http://www.onvif.org/ver10/device/wsdl"
    };

    public static string FixXml(string xml)
    {
        // Blank input, including null, is returned as given.
        if (string.IsNullOrWhiteSpace(xml))
            return xml;

        var env = EnvelopeRegex.Match(xml);
        if (!env.Success)
            return xml;

        int envStart = env.Index;
        // The search for '>' starts at the Envelope match, so envEnd marks the end of its start
        // tag; an unterminated tag leaves the input untouched.
        int envEnd = xml.IndexOf('>', envStart);
        if (envEnd == -1)
            return xml;

        // openingTag runs from '<' up to but not including '>', and is the only place searched for
        // existing declarations.
        string openingTag = xml.Substring(envStart, envEnd - envStart);

        // collect all prefixes from tags and attribute values
        var usedPrefixes = new HashSet<string>(StringComparer.Ordinal);

        // Prefixes are kept with ordinal comparison, so s and S are stored apart and each gets its
        // own declaration, both resolved through the case-insensitive table.
        foreach (Match m in TagPrefixRegex.Matches(xml))
            usedPrefixes.Add(m.Groups[1].Value);

        foreach (Match m in AttributeValuePrefixRegex.Matches(xml))
            usedPrefixes.Add(m.Groups[1].Value);

        var namespacesToAdd = new StringBuilder();
        foreach (string prefix in usedPrefixes)
        {
            // The xmlns and xml prefixes are reserved by XML and are never declared.
            if (prefix.Equals("xmlns", StringComparison.OrdinalIgnoreCase))
                continue;

            if (prefix.Equals("xml", StringComparison.OrdinalIgnoreCase))
                continue;

            // The check needs the exact text, such as xmlns:tds=, inside the Envelope start tag;
            // declarations on inner elements do not count.
            bool alreadyDefined = openingTag.Contains("xmlns:" + prefix + "=");
            if (alreadyDefined)
                continue;

            if (!char.IsLetter(prefix[0]) && prefix[0] != '_')
                continue;

            // Known prefixes get the table URI; any other prefix gets a URI made of a fixed base
            // plus the prefix, so every collected prefix ends up bound.
            if (KnownNamespaces.TryGetValue(prefix, out var uri))
            {
                namespacesToAdd.Append($" xmlns:{prefix}=\"{uri}\"");
            }
            else
            {
                string guess = $"http://onvif-fix.org/{prefix}";
                namespacesToAdd.Append($" xmlns:{prefix}=\"{guess}\"");
            }
        }

        if (namespacesToAdd.Length == 0)
            return xml;

        // Inserting at envEnd puts the declarations just before '>'; for
        // <s:Envelope><s:Body><tds:GetX/></s:Body></s:Envelope> with no declarations, both xmlns:s
        // and xmlns:tds are added to the Envelope tag.
        return xml.Insert(envEnd, namespacesToAdd.ToString());
    }
}
