// Stand-in for Topshelf's host settings (see HostFactory.cs), handed to ConstructUsing.
namespace Topshelf.Runtime;

public class HostSettings
{
}
