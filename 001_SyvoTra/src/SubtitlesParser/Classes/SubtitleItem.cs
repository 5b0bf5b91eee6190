using System.Collections.Generic;

namespace SubtitlesParser.Classes
{
    /// <summary>
    /// One subtitle cue as an ISubtitlesParser returns it: start and end in milliseconds and the
    /// text lines shown meanwhile.
    /// </summary>
    public class SubtitleItem
    {
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public List<string> Lines { get; set; }

        public SubtitleItem()
        {
            this.Lines = new List<string>();
        }
    }
}
