/*
 * A StreamReader that also reports the byte position of the next unread character, which
 * ReadTextFileImpl uses to count the bytes in each line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CEFBrowserProcess.API.sync.io
{
    internal class StreamReaderWapprer : StreamReader
    {
        public StreamReaderWapprer(Stream stream) : base(stream) { }
        public StreamReaderWapprer(Stream stream, Encoding encoding) : base(stream, encoding) { }

        private static Type _baseType = typeof(StreamReader);
        private const BindingFlags KbindingFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.GetField;
        public int Position
        {
            get
            {
                // Private StreamReader fields are read by reflection; each lookup tries the name
                // without and with an underscore prefix, since runtimes name them differently.
                int _charPos = (int)(_baseType.GetField("charPos", KbindingFlags) ?? _baseType.GetField("_charPos", KbindingFlags)).GetValue(this);
                int _charLen = (int)(_baseType.GetField("charLen", KbindingFlags) ?? _baseType.GetField("_charLen", KbindingFlags)).GetValue(this);
                char[] _charBuffer = (char[])(_baseType.GetField("charBuffer", KbindingFlags) ?? _baseType.GetField("_charBuffer", KbindingFlags)).GetValue(this);
                // The stream's byte position minus the bytes of characters buffered but not yet
                // consumed. Example: 4096 bytes read with 96 ASCII characters still buffered gives
                // 4000.
                int _pos = (int)BaseStream.Position - CurrentEncoding.GetByteCount(_charBuffer, _charPos, _charLen - _charPos);
                return _pos;
            }
        }
    }
}
