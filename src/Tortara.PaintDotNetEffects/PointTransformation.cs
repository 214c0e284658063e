using PaintDotNet;

namespace Tortara.PaintDotNetEffects
{
}
