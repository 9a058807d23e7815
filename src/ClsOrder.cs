/*
 * Holds one order's coin pair, quantity, price and exchange order id.
 */
using Binance.Net.Enums;

namespace fenteTo
{
    public class ClsOrder
    {
        public string coin;
        public string basecoin;
        public decimal qty;
        public decimal price;

        public string orderId;
    }
}
