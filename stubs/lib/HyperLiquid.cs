// Stand-in for HyperLiquid.Net, which is not served here.
namespace HyperLiquid.Net.Enums
{
    public enum OrderSide { Buy, Sell }
}

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidTrade
    {
    }
}
