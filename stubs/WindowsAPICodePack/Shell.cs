// Stand-in for the Windows shell property system of the Windows API Code Pack, which these
// machines lack: every property's Value is its type's default (null for uint?).
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public class ShellProperty<T>
    {
        public T Value => default(T);
    }

    public class ShellProperties
    {
        public ShellProperty<T> GetProperty<T>(string canonicalName) => new ShellProperty<T>();
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        public ShellProperties Properties { get; } = new ShellProperties();

        public static ShellObject FromParsingName(string parsingName) => new ShellObject();
    }
}
