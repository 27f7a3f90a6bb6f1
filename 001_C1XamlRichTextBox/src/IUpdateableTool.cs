/*
 * Contract for tools that refresh their enabled or checked state on demand.
 */
namespace C1.Xaml.RichTextBox
{
    public interface IUpdateableTool
    {
        void Update();
    }
}
