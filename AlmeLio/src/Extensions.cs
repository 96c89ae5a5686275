/*
 * Collects general extension methods grouped loosely by topic: JSON responses rebuilt with
 * Utf8JsonWriter, comma lists normalized, Base64 encoded through pooled buffers, rectangle and
 * point geometry, URI query and credential edits, string replacement, colour parsing with a cache,
 * and int-based enum flag arithmetic. Most methods stand alone, with a few chains: the corner
 * methods call GetPointInPercentage, ToMcvScalar goes through the cached ToColor, the public
 * AddAuth uses the private Uri overload and ReplaceFirst, and the span Base64 overload backs the
 * array and segment ones. InteropHelper adds a Windows DLL search path.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace AlmeLio
{
    public static class Extensions
    {
        /// <summary>
        /// Shared by both BuildResponse overloads. SkipValidation turns off the writer's structural
        /// checks, so each caller must pair WriteStartObject with WriteEndObject itself.
        /// </summary>
        private static System.Text.Json.JsonWriterOptions options = new()
        {
            Indented = false,
            SkipValidation = true
        };

        /// <summary>
        /// Streams a copy of the JSON object js into writer with propertyName set to value. Other
        /// properties are copied verbatim, any existing propertyName and any "data" property are
        /// dropped, and the new property goes last, so {"id":1,"data":[..],"response":"x"} becomes
        /// {"id":1,"response":"&lt;value&gt;"}. js must be an object, because EnumerateObject
        /// throws for other value kinds.
        /// </summary>
        public static void BuildResponse(
        this System.Text.Json.JsonElement js,
        IBufferWriter<byte> writer,
        string propertyName,
        ReadOnlySpan<byte> value)
        {
            // The using declaration disposes the writer at the end of the method, which flushes
            // its buffered bytes into the target writer.
            using var jsonWriter = new Utf8JsonWriter(writer, options);

            jsonWriter.WriteStartObject();

            foreach (var property in js.EnumerateObject())
            {
                // Skip the property we want to replace and "data"
                if (!property.NameEquals(propertyName) &&
                    !property.NameEquals("data"))
                {
                    // WriteTo copies the name and value as they are, nested objects and arrays
                    // included, and a name that occurs twice in the source is copied twice.
                    property.WriteTo(jsonWriter);
                }
            }

            // Write the new property
            jsonWriter.WriteString(propertyName, value);
            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Splits comma-separated text into trimmed, lowercased tokens and drops tokens that are
        /// empty after trimming. For example " A, ,b ," gives ["a", "b"], and null or
        /// whitespace-only input gives an empty list.
        /// </summary>
        public static List<string> ToLowerCaseList(this string value)
        {
            var items = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
                return items;

            var span = value.AsSpan();

            int start = 0;
            // The loop runs one step past the last character so that i == Length acts as a final
            // separator and flushes the last token.
            for (int i = 0; i <= span.Length; i++)
            {
                bool atEnd = i == span.Length;
                bool atComma = !atEnd && span[i] == ',';

                if (atEnd || atComma)
                {
                    int s = start;
                    int e = i;

                    // Trim leading whitespace
                    while (s < e && char.IsWhiteSpace(span[s]))
                        s++;

                    // Trim trailing whitespace
                    while (e > s && char.IsWhiteSpace(span[e - 1]))
                        e--;

                    // Segments that are empty or all whitespace, such as the text between two
                    // adjacent commas, leave s == e and are skipped.
                    if (e > s)
                    {
                        var token = span[s..e].ToString(); // alloc once
                        items.Add(token.ToLowerInvariant());
                    }

                    // The next token begins just after the comma; on the final pass this value
                    // goes unused.
                    start = i + 1;
                }
            }

            return items;
        }

        /// <summary>
        /// Lowercases the text and removes spaces around commas, so "A , B,  C " becomes "a,b,c",
        /// while spaces between words inside an item are kept. Null or whitespace-only input
        /// returns an empty string.
        /// </summary>
        public static string NormalizeCommasLower(this string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            ReadOnlySpan<char> span = value.AsSpan();

            var sb = new StringBuilder(span.Length);
            // Set by a comma and cleared by the next visible character, so the whole whitespace
            // run after a comma is skipped, not just its first character.
            bool lastWasComma = false;

            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];

                if (c == ',')
                {
                    // Remove space before comma (if appended)
                    if (sb.Length > 0 && sb[^1] == ' ')
                        sb.Length--;

                    sb.Append(',');
                    lastWasComma = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    // Skip spaces immediately after comma
                    if (lastWasComma)
                        continue;

                    // Spaces immediately before comma are removed above
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    // A visible character ends the run that follows a comma, so later spaces
                    // inside this item are kept again.
                    lastWasComma = false;
                    sb.Append(char.ToLowerInvariant(c));
                }
            }

            // Trim trailing space
            if (sb.Length > 0 && sb[^1] == ' ')
                sb.Length--;

            return sb.ToString();
        }

        /// <summary>
        /// Array-returning form of the writer-based overload: same copy-and-replace of properties,
        /// with "response" as the default name. Output collects in a growing ArrayBufferWriter and
        /// is copied into a new array of exact length.
        /// </summary>
        public static byte[] BuildResponse(this System.Text.Json.JsonElement js, string value, string propertyName = "response")
        {
            var buffer = new ArrayBufferWriter<byte>();

            // The writer is disposed before WrittenSpan is read because disposal flushes; reading
            // the buffer inside this block could miss bytes the writer still holds.
            using (var writer = new Utf8JsonWriter(buffer, options))
            {
                writer.WriteStartObject();

                foreach (var property in js.EnumerateObject())
                {
                    // Skip the property we want to replace, and "data"
                    if (!property.NameEquals(propertyName) &&
                        !property.NameEquals("data"))
                    {
                        property.WriteTo(writer);
                    }
                }

                // Write the new property
                writer.WriteString(propertyName, value);
                writer.WriteEndObject();
            }

            // Final JSON as UTF-8 bytes
            return buffer.WrittenSpan.ToArray();
        }

        /// <summary>
        /// Returns prefix followed by the Base64 of data as one string. Empty data returns null,
        /// not a prefix-only string, unlike the prefix-less overload, which returns an empty
        /// string.
        /// </summary>
        public static string? ToBase64StringPooled(
       this string prefix,
       ReadOnlySpan<byte> data)
        {
            if (data.IsEmpty)
                return null;

            // Upper bound for the buffer: the prefix's UTF-8 byte count plus 4 * ceil(n / 3)
            // Base64 bytes, so prefix "x:" with 4 data bytes needs 2 + 8 = 10.
            int maxEncodedLength =
                Encoding.UTF8.GetByteCount(prefix) +
                Base64.GetMaxEncodedToUtf8Length(data.Length);

            // The pool may hand back a larger array, so only the first totalLength bytes are read
            // later; finally returns the array to the pool even if encoding throws.
            byte[] rented = ArrayPool<byte>.Shared.Rent(maxEncodedLength);

            try
            {
                Span<byte> destination = rented;

                int prefixBytes =
                    Encoding.UTF8.GetBytes(prefix.AsSpan(), destination);

                // Base64 is written straight after the prefix bytes in the same buffer;
                // isFinalBlock true emits padding for a trailing partial group.
                Base64.EncodeToUtf8(
                    data,
                    destination[prefixBytes..],
                    out _,
                    out int base64Bytes,
                    isFinalBlock: true);

                int totalLength = prefixBytes + base64Bytes;

                // Base64 output is ASCII, so decoding the written range as UTF-8 yields the prefix
                // followed by the encoded characters in one allocation.
                return Encoding.UTF8.GetString(
                    rented,
                    0,
                    totalLength);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }

        public static byte[] ToUtf8Bytes(this string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Writes data as a complete JSON string token straight into writer: opening quote, prefix
        /// bytes, Base64 text, closing quote. Bytes 00 01 02 give
        /// "data:application/octet-stream;base64,AAEC". The writer must be at a point where a JSON
        /// value is expected, because no separator or property name is written. Empty data gives an
        /// empty JSON string without the prefix.
        /// </summary>
        public static void WriteAsBase64DataUrlTo(
        this ReadOnlySpan<byte> data,
        IBufferWriter<byte> writer,
        string prefix = "data:application/octet-stream;base64,")
        {
            if (data.IsEmpty)
            {
                writer.Write(@""""""u8); // "" in JSON
                return;
            }

            // Base64 needs 4 bytes for each started 3-byte group, so 5 input bytes reserve 8.
            int maxEncodedLength = Base64.GetMaxEncodedToUtf8Length(data.Length);

            // JSON string opening quote
            writer.Write(@""""u8);

            // Prefix
            writer.Write(Encoding.UTF8.GetBytes(prefix));

            // Reserve exactly what we need
            Span<byte> destination = writer.GetSpan(maxEncodedLength);

            Base64.EncodeToUtf8(
                data,
                destination,
                out _,
                out int bytesWritten,
                isFinalBlock: true);

            // GetSpan may return more space than requested; Advance commits only the bytes the
            // encoder produced.
            writer.Advance(bytesWritten);

            // JSON string closing quote
            writer.Write(@""""u8);
        }

        /// <summary>
        /// Encodes data as a Base64 string through a pooled byte buffer, and empty input returns
        /// string.Empty. The array and ArraySegment overloads route here, and a null array converts
        /// to an empty span, so it also gives an empty string.
        /// </summary>
        public static string ToBase64StringPooled(this ReadOnlySpan<byte> data)
        {
            if (data.IsEmpty)
                return string.Empty;

            int maxEncodedLength =
                Base64.GetMaxEncodedToUtf8Length(data.Length);

            // The rented array may be longer than requested, so only bytesWritten bytes are
            // decoded, and finally returns it whether or not encoding throws.
            byte[] rented =
                ArrayPool<byte>.Shared.Rent(maxEncodedLength);

            try
            {
                Base64.EncodeToUtf8(
                    data,
                    rented,
                    out _,
                    out int bytesWritten,
                    isFinalBlock: true);

                return Encoding.UTF8.GetString(
                    rented,
                    0,
                    bytesWritten);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }

        public static string ToBase64StringPooled(this byte[] data)
        {
            return ((ReadOnlySpan<byte>)data).ToBase64StringPooled();
        }

        public static string ToBase64StringPooled(this ArraySegment<byte> data)
        {
            return ((ReadOnlySpan<byte>)data).ToBase64StringPooled();
        }

        /// <summary>
        /// Places a rectangle of size sz so its centre matches original's, using integer division:
        /// original (10,10,100,50) with sz 40x20 gives (40,25,40,20). When sz is larger than
        /// original the offsets go negative and the result extends past it.
        /// </summary>
        public static Rectangle CenterSize(this Rectangle original, Size sz)
        {
            var centerX = original.X + ((original.Width - sz.Width) / 2);
            var centerY = original.Y + ((original.Height - sz.Height) / 2);
            return new Rectangle(centerX, centerY, sz.Width, sz.Height);
        }

        /// <summary>
        /// Applies the Rec. 601 luma weights to 0-255 channels and counts a colour as dark below
        /// the midpoint 128. Pure red scores 0.299 * 255 = 76.2 and is dark; pure green scores
        /// 149.7 and is not.
        /// </summary>
        public static bool IsDark(this Bgr color)
        {
            double luminance = (0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue);
            return luminance < 128;
        }

        /// <summary>
        /// A planar YUV 4:2:0 frame stored as one 8-bit plane has the full-height luma area plus
        /// chroma rows totalling half that height, so 640x480 becomes 640x720. Odd heights round
        /// down.
        /// </summary>
        public static Size ToYUVSize(this Size sz)
        {
            return new Size(sz.Width, (sz.Height * 3) / 2);
        }

        /// <summary>
        /// Follows a dot-separated chain of public property names with reflection, so
        /// "Address.City" reads obj.Address and then its City. It returns null as soon as a step
        /// yields null or names a property the current runtime type lacks, so a missing property
        /// and a null value look the same.
        /// </summary>
        public static object GetNestedPropertyValue(this object obj, string path)
        {
            foreach (string prop in path.Split('.'))
            {
                if (obj == null)
                    return null;

                var propInfo = obj.GetType().GetProperty(prop);
                if (propInfo == null)
                    return null;

                obj = propInfo.GetValue(obj, null);
            }
            return obj;
        }

        /// <summary>
        /// Returns defaultValue only when the key is absent or maps to null; an empty string stored
        /// under the key is returned as is.
        /// </summary>
        public static string GetVal(this NameValueCollection nvc, string key, string defaultValue)
        {
            var val = nvc[key];
            if (val == null)
                return defaultValue;
            return val;
        }

        /// <summary>
        /// Writes the UTF-8 bytes of toSend with no byte order mark, length prefix or terminator,
        /// so the reader must know where the text ends.
        /// </summary>
        public static void Write(this Stream s, string toSend)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toSend);
            s.Write(bytes, 0, bytes.Length);
        }

        public static string CombineURL(this string addr, string path)
        {
            if (path == null)
                path = "";

            // Trim slashes from both ends of the base address  
            addr = addr.Trim('/');
            // Ensure the path starts with a single slash  
            if (!path.StartsWith("/"))
                path = "/" + path;
            return addr + path;
        }

        /// <summary>
        /// Picks the OpenCV interpolation for resizing img to into: Area when the target is smaller
        /// in both width and height, Linear otherwise, including when only one dimension shrinks.
        /// </summary>
        public static Inter ResizeMethod(this Emgu.CV.Mat img, Size into)
        {
            var bigger = into.Width < img.Width && into.Height < img.Height;

            if (bigger)
                return Inter.Area;

            return Inter.Linear;
        }

        /// <summary>
        /// Full-frame rectangle at the origin with the dimensions returned by RealSize.
        /// </summary>
        public static Rectangle Rectangle(this Mat img)
        {
            var sz = img.RealSize();
            return new Rectangle(0, 0, sz.Width, sz.Height);
        }

        /// <summary>
        /// Replaces only angle brackets with their HTML entities; ampersands and quotes pass
        /// through unchanged, and null becomes an empty string.
        /// </summary>
        public static string Safe(this string txt)
        {
            return (txt ?? "").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Rounds x up to the next multiple of a, which must be a power of two for the mask to
        /// work: 1921 aligned to 16 gives (1921 + 15) &amp; ~15 = 1936, while 1920 stays 1920.
        /// </summary>
        public static int FFALIGN(this int x, int a)
        {
            return (((x) + (a) - 1) & ~((a) - 1));
        }

        /// <summary>
        /// Copies the string into unmanaged memory as UTF-8 with a trailing zero byte for native
        /// calls. The caller owns the block and releases it with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr ToPtr(this string str)
        {
            var utf8Bytes = Encoding.UTF8.GetBytes(str);
            var ptr = Marshal.AllocHGlobal(utf8Bytes.Length + 1);
            Marshal.Copy(utf8Bytes, 0, ptr, utf8Bytes.Length);
            Marshal.WriteByte(ptr, utf8Bytes.Length, 0); // Null terminator
            return ptr;
        }

        /// <summary>
        /// Awaits task but gives up when cancellationToken fires first, throwing
        /// OperationCanceledException. The underlying task is not stopped, and its result or
        /// exception is observed only when it finishes before cancellation.
        /// </summary>
        internal static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The registration completes tcs when the token is cancelled, and an already-cancelled
            // token runs the callback at once. Disposing the registration after the race stops a
            // later cancellation from reaching tcs.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task).ConfigureAwait(false))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            // At this point task has completed, so the await returns its result at once or
            // rethrows its exception.
            return await task;
        }

        /// <summary>
        /// Moves pointToCalculate along the line from the centre of rect, scaling its offset by
        /// percentage / 100 and truncating toward zero. For rect (0,0,100,100) the centre is
        /// (50,50), and the point (0,0) at 80 percent becomes (10,10).
        /// </summary>
        public static Point GetPointInPercentage(Rectangle rect, int percentage, Point pointToCalculate)
        {
            Point centerPoint = rect.Center();

            var extentX = pointToCalculate.X - centerPoint.X;
            var extentY = pointToCalculate.Y - centerPoint.Y;

            return new Point(centerPoint.X + (int)(extentX * (double)percentage / 100),
                centerPoint.Y + (int)(extentY * (double)percentage / 100));
        }

        /// <summary>
        /// Integer division rounds the half-size down, so a rectangle 5 wide at X 0 has centre X 2.
        /// </summary>
        public static Point Center(this Rectangle rect)
        {
            return new Point(rect.Location.X + (rect.Width / 2), rect.Location.Y + (rect.Height / 2));
        }

        /// <summary>
        /// Pulls the corner toward the centre when cornerPercent is below 100; 100 or more returns
        /// the exact corner, so larger values never push it outward. The other three corner methods
        /// follow the same rule.
        /// </summary>
        public static Point TopLeft(this Rectangle rect, int cornerPercent)
        {
            Point topLeft = new Point(rect.Left, rect.Top);
            if (cornerPercent < 100)
                topLeft = GetPointInPercentage(rect, cornerPercent, topLeft);
            return topLeft;
        }

        public static Point TopRight(this Rectangle rect, int cornerPercent)
        {
            // Rectangle.Right and Bottom are X + Width and Y + Height, one past the last covered
            // pixel, so right and bottom corners lie just outside the area.
            Point topRight = new Point(rect.Right, rect.Top);
            if (cornerPercent < 100)
                topRight = GetPointInPercentage(rect, cornerPercent, topRight);
            return topRight;
        }

        public static Point BottomLeft(this Rectangle rect, int cornerPercent)
        {
            Point bottomLeft = new Point(rect.Left, rect.Bottom);
            if (cornerPercent < 100)
                bottomLeft = GetPointInPercentage(rect, cornerPercent, bottomLeft);
            return bottomLeft;
        }

        public static Point BottomRight(this Rectangle rect, int cornerPercent)
        {
            Point bottomRight = new Point(rect.Right, rect.Bottom);
            if (cornerPercent < 100)
                bottomRight = GetPointInPercentage(rect, cornerPercent, bottomRight);
            return bottomRight;
        }

        /// <summary>
        /// Treats two rectangles as similar when their intersection-over-union distance, 1 -
        /// intersection / union, is below percent. Two 10x10 rectangles offset by 5 horizontally
        /// overlap by 50 with a union of 150, a distance of about 0.67, so they match only for
        /// percent above that. Two empty rectangles give a zero union and never match.
        /// </summary>
        public static bool IsSimilarTo(this Rectangle rectangle1, Rectangle rectangle2, double percent)
        {
            double intersectionArea = CalculateIntersectionArea(rectangle1, rectangle2);
            double unionArea = rectangle1.Width * rectangle1.Height + rectangle2.Width * rectangle2.Height - intersectionArea;
            if (unionArea == 0)
                return false;
            return (1.0 - intersectionArea / unionArea) < percent;
        }

        private static double CalculateIntersectionArea(Rectangle rectangle1, Rectangle rectangle2)
        {
            // The overlap runs from the larger left edge to the smaller right edge, and likewise
            // vertically; a negative span means the rectangles are apart on that axis, and
            // touching edges give zero area.
            double xOverlap = Math.Max(rectangle1.X, rectangle2.X);
            double xIntersection = Math.Min(rectangle1.X + rectangle1.Width, rectangle2.X + rectangle2.Width);

            double yOverlap = Math.Max(rectangle1.Y, rectangle2.Y);
            double yIntersection = Math.Min(rectangle1.Y + rectangle1.Height, rectangle2.Y + rectangle2.Height);

            double width = xIntersection - xOverlap;
            double height = yIntersection - yOverlap;

            if (width < 0 || height < 0)
            {
                return 0; // No intersection  
            }

            return width * height;
        }

        /// <summary>
        /// Copies source[sourceStart..sourceEnd) into target at targetStart. sourceEnd is
        /// exclusive, and targetStart comes before sourceStart in the parameter list.
        /// Buffer.BlockCopy throws when either range falls outside its array.
        /// </summary>
        public static void Copy(this byte[] source, byte[] target, int targetStart, int sourceStart, int sourceEnd)
        {
            Buffer.BlockCopy(source, sourceStart, target, targetStart, sourceEnd - sourceStart);
        }

        /// <summary>
        /// Copies from sourceStart to the end of source into target at targetStart.
        /// </summary>
        public static void Copy(this byte[] source, byte[] target, int targetStart, int sourceStart)
        {
            source.Copy(target, targetStart, sourceStart, source.Length);
        }

        /// <summary>
        /// Checks the text from the last dot onward against the recording types, so "clip.webm"
        /// matches. The comparison is case-sensitive. The name must contain a dot, because a
        /// missing one gives LastIndexOf -1, which Substring rejects with an exception.
        /// </summary>
        public static bool SupportsRecordingPlayback(this string filename)
        {
            var ext = filename.Substring(filename.LastIndexOf("."));
            return SupportsRecordPlaybackTypes.Contains(ext);
        }

        // Create a new Uri, with the existing query parameters and values  
        // provided, overriding and existing values if they exist.  
        public static Uri ExtendQuery(this Uri uri, IDictionary<string, string> values)
        {
            var baseUri = uri.ToString();
            var queryString = string.Empty;
            // The query text is split off so it can be parsed and rebuilt; a URI without '?'
            // starts from an empty collection.
            if (baseUri.Contains("?"))
            {
                var splitted = baseUri.Split('?');
                baseUri = splitted[0];
                queryString = splitted.Length > 1 ? splitted[1] : string.Empty;
            }

            // Extract the existing query parameters into a NameValueCollection.  
            var collection = HttpUtility.ParseQueryString(queryString);

            // Set or overwrite the provided query parameters.  
            foreach (var pair in values ?? new Dictionary<string, string>())
            {
                // The indexer replaces every existing value for the key, so a key present both in
                // the URI and in values ends up with only the new value.
                collection[pair.Key] = pair.Value;
            }

            // Return new Url with extended query string.  
            var kind = uri.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative;
            // The collection from ParseQueryString formats itself as a URL-encoded query string,
            // so string.Format gives base?key=value&...; when the collection is empty the '?' is
            // left out. The original absolute or relative kind is kept.
            return collection.Count > 0 ? new Uri(string.Format("{0}?{1}", baseUri, collection), kind) : new Uri(baseUri, kind);
        }

        /// <summary>  
        /// Create a new Uri, with the existing query parameters (if any) provided,   
        /// overriding any existing values if they are contained both in "uri" and "values".  
        /// </summary>  
        /// <param name="values">Anonymous object property names and values will be used  
        /// as query string parameters</param>  
        public static Uri ExtendQuery(this Uri uri, object values)
        {
            // Transform all properties of the anonymous object to a name/value pair dictionary.  
            return uri.ExtendQuery(values.GetType().GetProperties()
                .ToDictionary(propInfo => propInfo.Name,
                              propInfo =>
                              {
                                  // A null property value is passed on as a null entry for that
                                  // key.
                                  var value = propInfo.GetValue(values, null);
                                  return value == null ? null : value.ToString();
                              }));
        }

        public static string AddAuth(this string uri, string username, string password)
        {
            try
            {
                // Create a UriBuilder based on the existing URI and activate its UserName, Password properties.  
                var uriString = new Uri(uri).AddAuth(username, password).AbsoluteUri.ToString();

                // The escaped user name cannot contain a raw '@', so the first '@' in the string
                // is the userinfo separator.
                if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password) && uriString.IndexOf(":@") == -1)
                {
                    uriString = uriString.ReplaceFirst("@", ":@");
                }

                return uriString;
            }
            catch (Exception)
            {
                return uri;
            }
        }

        /// <summary>
        /// Sets escaped credentials only when the URI has no user name yet and username is
        /// non-empty. Otherwise, or when UriBuilder throws, the URI is returned unchanged, and
        /// exceptions are logged, not rethrown.
        /// </summary>
        private static Uri AddAuth(this Uri uri, string username, string password)
        {
            try
            {
                var uriBuilder = new UriBuilder(uri);
                // Userinfo is equivalent to the form UserName:Password  
                if (string.IsNullOrEmpty(uriBuilder.UserName) && !string.IsNullOrEmpty(username))
                {
                    // .NET does not correctly escape username/password, a workaround is to do it manually  
                    uriBuilder.UserName = Uri.EscapeDataString(username);
                    if (!string.IsNullOrEmpty(password))
                        uriBuilder.Password = Uri.EscapeDataString(password);
                    else
                        uriBuilder.Password = "";
                    return uriBuilder.Uri;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return uri;
        }

        /// <summary>
        /// Maps a console colour to a #RRGGBB string from the fixed palette in GetRgbValues, so
        /// DarkYellow gives #808000.
        /// </summary>
        public static string ToHex(this ConsoleColor color)
        {
            GetRgbValues(color, out int r, out int g, out int b);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Covers the sixteen ConsoleColor members: dark variants use channel value 128, bright
        /// ones 255, and Gray 192. Any other number cast to ConsoleColor throws ArgumentException.
        /// </summary>
        private static void GetRgbValues(ConsoleColor color, out int r, out int g, out int b)
        {
            switch (color)
            {
                case ConsoleColor.Black: r = 0; g = 0; b = 0; break;
                case ConsoleColor.DarkBlue: r = 0; g = 0; b = 128; break;
                case ConsoleColor.DarkGreen: r = 0; g = 128; b = 0; break;
                case ConsoleColor.DarkCyan: r = 0; g = 128; b = 128; break;
                case ConsoleColor.DarkRed: r = 128; g = 0; b = 0; break;
                case ConsoleColor.DarkMagenta: r = 128; g = 0; b = 128; break;
                case ConsoleColor.DarkYellow: r = 128; g = 128; b = 0; break;
                case ConsoleColor.Gray: r = 192; g = 192; b = 192; break;

                case ConsoleColor.DarkGray: r = 128; g = 128; b = 128; break;
                case ConsoleColor.Blue: r = 0; g = 0; b = 255; break;
                case ConsoleColor.Green: r = 0; g = 255; b = 0; break;
                case ConsoleColor.Cyan: r = 0; g = 255; b = 255; break;
                case ConsoleColor.Red: r = 255; g = 0; b = 0; break;
                case ConsoleColor.Magenta: r = 255; g = 0; b = 255; break;
                case ConsoleColor.Yellow: r = 255; g = 255; b = 0; break;
                case ConsoleColor.White: r = 255; g = 255; b = 255; break;
                default: throw new ArgumentException("Unsupported ConsoleColor value.");
            }
        }

        /// <summary>
        /// Runs the supplied action when disposed, letting a lambda serve as the end of a using
        /// block. The action runs again on every Dispose call.
        /// </summary>
        public sealed class DisposableScope : IDisposable
        {
            private readonly Action _closeScopeAction;

            public DisposableScope(Action closeScopeAction)
            {
                _closeScopeAction = closeScopeAction;
            }

            public void Dispose()
            {
                _closeScopeAction();
            }
        }

        /// <summary>
        /// Disposes disposable automatically once timeSpan elapses, unless the returned scope is
        /// disposed first. Disposing the scope removes the timer callback, releases the token
        /// source, then disposes disposable. If the timeout already fired, Dispose runs a second
        /// time, so disposable must allow repeated calls.
        /// </summary>
        public static IDisposable CreateTimeoutScope(this IDisposable disposable, TimeSpan timeSpan)
        {
            var cancellationTokenSource = new CancellationTokenSource(timeSpan);
            // The callback is started by the token source's timer when the delay expires,
            // independent of whichever thread is using disposable.
            var cancellationTokenRegistration = cancellationTokenSource.Token.Register(disposable.Dispose);

            return new DisposableScope(() =>
            {
                cancellationTokenRegistration.Dispose();
                cancellationTokenSource.Dispose(); // Often forgotten  
                disposable.Dispose();
            });
        }

        /// <summary>
        /// Lazily yields the iterator's remaining items without calling Reset, so once the iterator
        /// is exhausted a second enumeration yields nothing.
        /// </summary>
        public static IEnumerable AsEnumerable(this IEnumerator iterator)
        {
            while (iterator.MoveNext())
            {
                yield return iterator.Current;
            }
        }

        /// <summary>  
        /// This will list will clone each element of IList  
        /// </summary>  
        public static IList<T> Clone<T>(this IList<T> listToClone) where T : ICloneable
        {
            // Each element's Clone result is cast back to T, and the returned List<T> is new, so
            // adding or removing items does not affect listToClone.
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }

        /// <summary>
        /// UriBuilder rebuilds the URI with only the port replaced; Uri is immutable, so the input
        /// stays as it was.
        /// </summary>
        public static Uri SetPort(this Uri uri, int newPort)
        {
            var uriBuilder = new UriBuilder(uri)
            {
                Port = newPort
            };
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Returns a new Uri with the scheme replaced through UriBuilder, with path, query and the
        /// other parts carried over.
        /// </summary>
        public static Uri SetScheme(this Uri uri, string scheme)
        {
            var uriBuilder = new UriBuilder(uri)
            {
                Scheme = scheme
            };
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Point is a value type, so this returns an equal copy; the overload below also shifts it,
        /// so (3,4) with offsets (1,-2) gives (4,2).
        /// </summary>
        public static Point Clone(this Point point)
        {
            return new Point(point.X, point.Y);
        }

        public static Point Clone(this Point point, int xOffset, int yOffset)
        {
            return new Point(point.X + xOffset, point.Y + yOffset);
        }

        /// <summary>
        /// Keeps everything before the last dot and appends extension, which should carry its own
        /// dot: "a.b.mkv" with ".mp4" gives "a.b.mp4". The name must contain a dot, because a
        /// missing one passes -1 to Substring, which throws.
        /// </summary>
        public static string ReplaceExtension(this string filename, string extension)
        {
            var idx = filename.LastIndexOf('.');
            return filename.Substring(0, idx) + extension;
        }

        /// <summary>
        /// Replaces matches of oldValue found under comparisonType and stops after maxIterations
        /// replacements: "a-b-c" with "-" to "+" and a limit of 1 gives "a+b-c". Text between
        /// matches is copied once into a StringBuilder.
        /// </summary>
        public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType, int maxIterations = int.MaxValue)
        {
            var sb = new StringBuilder(str.Length);
            var newIsEmpty = string.IsNullOrEmpty(newValue);

            int foundAt;
            var startSearchFromIndex = 0;
            var iterations = 0;
            while ((foundAt = str.IndexOf(oldValue, startSearchFromIndex, comparisonType)) != -1 &&
                   iterations < maxIterations)
            {
                var charsUntilReplacment = foundAt - startSearchFromIndex;
                if (charsUntilReplacment != 0)
                {
                    // Append all characters until the found replacment  
                    sb.Append(str, startSearchFromIndex, charsUntilReplacment);
                }

                if (!newIsEmpty)
                {
                    sb.Append(newValue);
                }

                // The search resumes after the match, so replaced text is never scanned again; a
                // match that ends exactly at the end of the string returns at once, with nothing
                // left to append.
                startSearchFromIndex = foundAt + oldValue.Length;
                if (startSearchFromIndex == str.Length)
                {
                    // It's at the end of the String  
                    return sb.ToString();
                }
                iterations++;
            }

            // Reached when no further match exists or the limit is hit; the tail is copied as is.
            var charsRemaining = str.Length - startSearchFromIndex;
            sb.Append(str, startSearchFromIndex, charsRemaining);  // Append Remaining Characters 
            return sb.ToString();
        }

        /// <summary>
        /// Bgr takes blue, green and red in that order, so the channels are swapped from Color's R,
        /// G, B.
        /// </summary>
        public static Bgr ToBgr(this Color c)
        {
            return new Bgr(Convert.ToDouble(c.B), Convert.ToDouble(c.G), Convert.ToDouble(c.R));
        }

        /// <summary>
        /// Blocks until a client connects to the pipe or cancelEvent is signalled. On cancel the
        /// stream is closed and the method returns; an exception the callback stored before the
        /// check is rethrown on the calling thread.
        /// </summary>
        public static void WaitForConnectionEx(this NamedPipeServerStream stream, ManualResetEvent cancelEvent)
        {
            Exception ex = null;
            var connectEvent = new AutoResetEvent(false);
            // The callback shares ex and connectEvent with this method. The error from
            // EndWaitForConnection comes back through ex, and connectEvent is set whether the
            // connection succeeded or failed.
            stream.BeginWaitForConnection((ar) =>
            {
                try
                {
                    stream.EndWaitForConnection(ar);
                }
                catch (Exception e)
                {
                    ex = e;  // Store the exception  
                }
                connectEvent.Set();  // Signal that the connection attempt is complete  
            }, null);

            // WaitAny returns the index of the signalled handle: 0 for the connection, 1 for
            // cancelEvent. When both are set the lowest index wins, so a finished connection takes
            // precedence.
            if (WaitHandle.WaitAny([connectEvent, cancelEvent]) == 1)
            {
                stream.Close();
            }

            if (ex != null)
            {
                throw ex;  // Rethrow exception  
            }
        }

        public static bool IsValidEmail(this string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            // Regex pattern for basic email format  
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

            return Regex.IsMatch(email, pattern);
        }

        /// <summary>
        /// Drains the queue and disposes each item that implements IDisposable. TryDequeue can lose
        /// a race with another consumer, so the loop tests Count again each time.
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.Count > 0)
            {
                T item;
                if (queue.TryDequeue(out item))
                {
                    if (item is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every match of oldValue found under comparisonType by rebuilding the string
        /// around each match. The search resumes after the inserted text, so a replacement that
        /// contains oldValue, such as "a" to "aa", is not matched again.
        /// </summary>
        public static string Replace(this string originalString, string oldValue, string newValue, StringComparison comparisonType)
        {
            int index = 0;
            while (true)
            {
                index = originalString.IndexOf(oldValue, index, comparisonType);
                if (index == -1)
                {
                    break;
                }
                originalString = originalString.Substring(0, index) + newValue + originalString.Substring(index + oldValue.Length);
                index += newValue.Length; // Move past the last replaced string  
            }
            return originalString;
        }

        /// <summary>
        /// Cuts the string to length characters and, when addDots is set, appends "...", so the
        /// result can be up to length + 3 long. Strings that already fit, and null, which becomes
        /// "", are returned untouched, line breaks included; in the cut part each CRLF pair becomes
        /// one space.
        /// </summary>
        public static string Shorten(this string toShorten, int length, bool addDots = true)
        {
            if (toShorten == null)
            {
                toShorten = "";
            }

            if (toShorten.Length <= length)
            {
                return toShorten;
            }

            return toShorten.Substring(0, length).Replace("\r\n", " ") + (addDots ? "..." : "");
        }

        /// <summary>
        /// Replaces only the first match, compared ordinal and case-insensitive, so "A-a" with "a"
        /// to "b" gives "b-a"; with no match, text is returned unchanged.
        /// </summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            int pos = text.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// A null source makes the lifted comparison null &gt;= 0, which is false, so a null string
        /// contains nothing.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source?.IndexOf(toCheck, comp) >= 0;
        }

        /// <summary>
        /// Plain int product in an unchecked context, so sizes whose product exceeds int.MaxValue,
        /// such as 50000 x 50000, wrap around.
        /// </summary>
        public static int Area(this Size size)
        {
            return size.Width * size.Height;
        }

        /// <summary>
        /// Cache of parsed colours keyed by the exact input string, so "255,0,0" and "255, 0, 0"
        /// are separate entries; only successful parses are stored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Color> Colours = new ConcurrentDictionary<string, Color>();

        /// <summary>
        /// Extensions compared, dot included, against the text from the last dot in
        /// SupportsRecordingPlayback.
        /// </summary>
        private static readonly string[] SupportsRecordPlaybackTypes = new string[] { ".mkv", ".webm", ".hevc" };

        /// <summary>
        /// Parses "R,G,B" text into a Color and returns the cached value for a string seen before.
        /// Fewer than three parts gives White, and parts after the third are ignored. Numbers
        /// outside 0-255 or unparsable text make Convert or FromArgb throw, which is logged and
        /// gives White. No fallback is cached.
        /// </summary>
        public static Color ToColor(this string colorRGB)
        {
            if (Colours.TryGetValue(colorRGB, out var col))
                return col;

            try
            {
                var values = colorRGB.Split(',');
                if (values.Length < 3)
                    return Color.White; // Handle invalid input  

                col = Color.FromArgb(Convert.ToInt16(values[0]), Convert.ToInt16(values[1]), Convert.ToInt16(values[2]));
                Colours.TryAdd(colorRGB, col);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                col = Color.White;
            }
            return col;
        }

        /// <summary>
        /// OpenCV scalars are ordered blue, green, red, so "255,0,0" becomes (0, 0, 255).
        /// </summary>
        public static MCvScalar ToMcvScalar(this string colorRGB)
        {
            var c = colorRGB.ToColor();
            return new MCvScalar(c.B, c.G, c.R);
        }

        /// <summary>
        /// Produces ToColor's input format: red, green and blue as decimal numbers joined by
        /// commas, with alpha dropped.
        /// </summary>
        public static string ToRGBString(this Color color)
        {
            return color.R.ToString() + ',' + color.G.ToString() + ',' + color.B.ToString();
        }

        /// <summary>
        /// Flag test: true when every bit of value is set in type, so 3 &amp; 2 == 2 gives true,
        /// and a zero value counts as contained. Both are unboxed as int, so an enum whose
        /// underlying type is not int throws InvalidCastException, which is caught and reported as
        /// false.
        /// </summary>
        public static bool Has<T>(this Enum type, T value)
        {
            try
            {
                return (((int)(object)type & (int)(object)value) == (int)(object)value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exact equality of the two values as ints; a failed unboxing returns false.
        /// </summary>
        public static bool Is<T>(this Enum type, T value)
        {
            try
            {
                return (int)(object)type == (int)(object)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the bits of value in type and returns the result as T; a failed unboxing is
        /// rethrown as ArgumentException with the original as inner exception.
        /// </summary>
        public static T Add<T>(this Enum type, T value)
        {
            try
            {
                return (T)(object)((int)(object)type | (int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(
                    $"Could not append value from enumerated type '{typeof(T).Name}'.", ex);
            }
        }

        /// <summary>
        /// Clears the bits of value from type, so 7 with 2 gives 5, and returns the result as T;
        /// failures surface as ArgumentException, as in Add.
        /// </summary>
        public static T Remove<T>(this Enum type, T value)
        {
            try
            {
                return (T)(object)((int)(object)type & ~(int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(
                    $"Could not remove value from enumerated type '{typeof(T).Name}'.", ex);
            }
        }
    }

    /// <summary>
    /// Points the Windows DLL loader at an extra directory so native libraries there can be found
    /// by later loads.
    /// </summary>
    public class InteropHelper
    {
        [DllImport("kernel32", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Skipped when Statics reports macOS or Linux, since SetDllDirectory is a kernel32 call.
        /// Each call replaces any directory set earlier, and a failure is logged with the Win32
        /// error code, not thrown.
        /// </summary>
        public static void RegisterLibrariesSearchPath(string path)
        {
            if (Statics.IsOSX || Statics.IsLinux)
                return;
            Logger.LogSystem($"Registering library search path: {path}","RegisterLibrariesSearchPath");
            if (!SetDllDirectory(path))
            {
                Logger.LogError($"SetDllDirectory failed for '{path}' (Win32 error {Marshal.GetLastWin32Error()})", null, false, "RegisterLibrariesSearchPath");                
            }
        }
    }
}
