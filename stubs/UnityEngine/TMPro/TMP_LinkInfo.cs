// Stand-in for the Unity engine type TMPro.TMP_LinkInfo (not the engine): only what the plug-in uses.
// A <link=id> run: its first character (an index into the text info's characters) and length.
namespace TMPro
{
    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string id;

        public string GetLinkID() { return id ?? ""; }
    }
}
