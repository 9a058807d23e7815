/*
 * Declares eight enumerations of named options whose integer values follow declaration order from
 * zero, so reordering members changes their values.
 */
namespace fenteTo {
    public enum enum交易周期 { 日 = 0, 分 };
    public enum enum日周期 { 每天 = 0, 星期一, 星期二, 星期三, 星期四, 星期五, 星期六, 星期日, 每n分 };
    public enum enum部位管理 { 固定金額, 固定口數, 槓桿 };
    public enum enum中線原則 { 遇中線出場, 遇中線不出場 };
    public enum enum啟用 { 使用, 不使用 };
    public enum enum狀態 { 空手, 作多, 作空, 停止, 策略 };
    public enum enum策略方向 { 多空都作, 只作多, 只作空 };
    public enum enum出場濾網 { 無, 低於M日均價, 低於N日低價, 低於M日均價且N日低價, 低於M日均價或N日低價 };
}
