/*
 * Holds one BDS sub-strategy's stored state (base price, stop count, extreme) and derives its
 * entry, stop, trailing-stop and take-profit prices. It takes them from the parent StgBDS
 * parameters through ClsUtil helpers. Every derived price reads 0 when the item has no StgBDS
 * parent. The exit prices also read 0 unless 狀態 is long or short, so 0 stands for no level.
 */
using Newtonsoft.Json;
using System.ComponentModel;   // must for Browsable

namespace fenteTo
{
    public class StgItemBDS : StgItemBase
    {
        private decimal _基準價;
        private int _停損次數;
        private decimal _極值;

        [Browsable(false)]
        [JsonIgnore]
        public StgBDS stg { get { return xStg as StgBDS; } }
        public decimal 基準價
        {
            get
            {
                return _基準價;
            }
            set
            {
                if (_基準價 != value)
                {
                    _基準價 = value;
                }
            }
        }
        public decimal 目標多
        {
            get
            {
                // The long entry sits above the base price by the 多進場 offset; 目標空 sits below it by
                // 空進場.
                return stg == null ? 0 : 基準價 + ClsUtil.PctOrPt(基準價, stg.多進場);
            }
        }
        public decimal 目標空
        {
            get
            {
                return stg == null ? 0 : 基準價 - ClsUtil.PctOrPt(基準價, stg.空進場);
            }
        }
        public int 停損次數
        {
            get
            {
                return _停損次數;
            }
            set{ 
                if (_停損次數 != value)
                {
                    _停損次數 = value;
                }
            }
        }
        public decimal 停損價
        {
            get
            {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多:
                        // The stop is on the losing side of 進場價: below it for a long, above it for
                        // a short.
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg.停損比);
                    case enum狀態.作空:
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg.停損比);
                }
                return 0;
            }
        }
        public decimal 極值
        {
            get
            {
                return _極值;
            }
            set{ 
                if (_極值 != value)
                {
                    _極值 = value;
                }
            }
        }
        public decimal 啟動移停價
        {
            get
            {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多:
                        // This level lies on the winning side of 進場價 by the 啟動移停比 offset.
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg.啟動移停比);
                    case enum狀態.作空:
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg.啟動移停比);
                }
                return 0;
            }
        }
        public decimal 移停拉回價
        {
            get
            {
                if (stg == null) return 0;
                else if(極值 == 0) return 0;

                switch (狀態)
                {
                    case enum狀態.作多:
                        return 極值 - ClsUtil.PctOrPtR(極值, stg.移停拉回比);
                    case enum狀態.作空:
                        return 極值 + ClsUtil.PctOrPtR(極值, stg.移停拉回比);
                }
                return 0;
            }
        }
        public decimal 直接停利價
        {
            get
            {
                if (stg == null) return 0;
                switch (狀態)
                {
                    case enum狀態.作多:
                        // Mirrors the stop price on the winning side, using 直接停利比.
                        return 進場價 + ClsUtil.PctOrPtR(進場價, stg.直接停利比);
                    case enum狀態.作空:
                        return 進場價 - ClsUtil.PctOrPtR(進場價, stg.直接停利比);
                }
                return 0;
            }
        }
    }
}
