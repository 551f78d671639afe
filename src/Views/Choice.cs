/*
 * Both values are fixed at construction, and ToString returns the label, so controls showing the
 * object directly display it.
 */
namespace EasyVideoCompressor.Views
{
    // Auswahlpaar für Dropdown-Felder: Text + interner Wert.
    public class Choice
    {
        public Choice(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }

        public override string ToString() => Label;
    }
}
