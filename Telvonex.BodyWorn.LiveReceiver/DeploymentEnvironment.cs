/*
 * Names three deployment environments; Production is first, so it is the enum's default value.
 */
namespace Telvonex.BodyWorn.LiveReceiver
{
    internal enum DeploymentEnvironment
    {
        Production,
        Development,
        Test,
    }
}
