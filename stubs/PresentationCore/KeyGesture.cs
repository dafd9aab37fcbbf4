// Stand-in for WPF's PresentationCore.dll, which Mono lacks: only the type that IeBrowserCtrl
// names, so that a class with a List<KeyGesture> field loads. On Windows the real assembly wins.
namespace System.Windows.Input
{
    public class KeyGesture
    {
    }
}
