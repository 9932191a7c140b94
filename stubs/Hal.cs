// Stand-in for hal-sharp, which no package registry serves: EidViewerWindow names the namespace
// Hal and uses nothing of it.
namespace Hal
{
}
