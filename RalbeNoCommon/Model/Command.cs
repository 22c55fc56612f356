/*
 * Pairs a command text with an annotations dictionary that starts empty; callers add entries
 * through the getter.
 */
using System.Collections.Generic;

namespace RalbeNoCommon.Model
{
    public class Command
    {
        public Dictionary<string, string> Annotations
        {
            get; private set;
        }
        public string Text 
        {
            get; private set;
        }
        public Command(string text)
        {
            Text = text;
            Annotations = new Dictionary<string, string>();
        }   

    }
}
