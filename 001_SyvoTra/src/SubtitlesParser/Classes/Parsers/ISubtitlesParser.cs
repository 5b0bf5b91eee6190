using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SubtitlesParser.Classes.Parsers
{
    /// <summary>
    /// The caller supplies the encoding used to read the stream's text.
    /// </summary>
    public interface ISubtitlesParser
    {
        //
        // Summary:
        //     Parses a stream.
        //
        // Parameters:
        //   stream:
        //     Stream
        //
        //   encoding:
        //     Encoding
        //
        // Returns:
        //     List<T> (Where T: SubtitleItem)
        List<SubtitleItem> ParseStream(Stream stream, Encoding encoding);
    }
}
