/*
 * Reads an HTTP response's status line and headers from a stream and parses the headers into a
 * collection. The stream is then exposed unchanged for the caller to read the body. With a null
 * stream, both fields stay null.
 */
using System;
using System.IO;
using System.Net;

namespace Launchie.HTTP
{
    /// <summary>
    /// Represents an HTTP response
    /// </summary>
    public class Response
    {
        public WebHeaderCollection Headers;
        public Stream ResponseStream;

        public Response (Stream stream)
        {
            if (stream != null)
            {
                BinaryReader reader = new BinaryReader(stream);
                string headerText = "";
                char character = '\0';
                byte crlfCount = 0;
                // This default is counted in kilobytes, hence the "* 1024" below; at 64 the limit
                // is 65536 characters, and a negative value such as -1 turns the check off.
                long maxHeaderLength = HttpWebRequest.DefaultMaximumResponseHeadersLength;
                while (true)
                {
                    // Exactly one character is read each pass. crlfCount counts an alternating \r\n
                    // run, so 4 means "\r\n\r\n".
                    if ((crlfCount % 2 == 0 && (character = reader.ReadChar()) == '\r') || (crlfCount % 2 == 1 && (character = reader.ReadChar()) == '\n'))
                    {
                        crlfCount++;
                    }
                    else
                    {
                        crlfCount = 0;
                    }
                    headerText += character;
                    if (maxHeaderLength >= 0 && headerText.Length > maxHeaderLength * 1024)
                    {
                        throw new HTTPException("Response headers exceed the maximum length");
                    }
                    if (crlfCount == 4)
                    {
                        break;
                    }
                }
                // The stream now sits just past the blank line, so reading from it yields the
                // body.
                ResponseStream = stream;
                Headers = new WebHeaderCollection();
                string[] headerLines = headerText.Split(new string[1] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string header in headerLines)
                {
                    // The first line is the status line, not a header.
                    if (header == headerLines[0])
                    {
                        continue;
                    }
                    // At most two parts, so a value that itself contains ": " stays whole; a line
                    // without ": " is dropped.
                    string[] splitHeader = header.Split(new string[1] { ": " }, 2, StringSplitOptions.None);
                    if (splitHeader.Length < 2)
                    {
                        continue;
                    }
                    Headers.Add(splitHeader[0], splitHeader[1]);
                }
            }
        }
    }
}
