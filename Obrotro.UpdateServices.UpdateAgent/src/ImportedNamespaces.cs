// Namespaces the agent's files import but take no type from.
namespace Obrotro.Logging
{
}

namespace Obrotro.UpdateServices.Common
{
}

namespace Obrotro.Xaxd.Utils.Hash
{
}

namespace Obrotro.Xaxd.DistributedTracing
{
}
