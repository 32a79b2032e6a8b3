/*
 * Turns the outcome of a takeover handshake into one of four actions for a transport server, with
 * no I/O of its own. The variants are nested sealed subclasses of PreemptionAction, so callers
 * branch on the concrete type, and only EvictAndAccept carries data. Resolve switches on
 * TakeoverResult.Outcome. For an authorized, paired device it calls IsSameDeviceSwitch to see
 * whether the newcomer is already the device connected on this transport or the other one.
 */
using System;

namespace LomoType
{
    /// <summary>
    /// 抢占谈判的决策结果。
    /// 四种变体：接受（携带 SuppressSwitchResult / EvictLocally）、
    /// Defer-to-Pairing、Reject、Cancel。
    /// </summary>
    public abstract class PreemptionAction
    {
        /// <summary>
        /// Protected, so instances come only from derived classes, and the nested variants are what
        /// Resolve returns.
        /// </summary>
        protected PreemptionAction() { }

        public sealed class EvictAndAccept : PreemptionAction
        {
            /// <summary>同一设备切换时为 true。</summary>
            public bool SuppressSwitchResult { get; }
            /// <summary>本传输上已有活动连接时为 true。</summary>
            public bool EvictLocally { get; }
            public EvictAndAccept(bool suppressSwitchResult, bool evictLocally) {
                SuppressSwitchResult = suppressSwitchResult;
                EvictLocally = evictLocally;
            }
        }
        public sealed class DeferToPairing : PreemptionAction { }
        public sealed class Reject : PreemptionAction { }
        public sealed class Cancel : PreemptionAction { }
    }

    /// <summary>
    /// 纯决策：把 <see cref="TakeoverResult"/> 折成 <see cref="PreemptionAction"/>。
    /// 所有 I/O 仍在 transport server 内部执行。
    /// </summary>
    public static class PreemptionResolver
    {
        /// <summary>
        /// 已授权且已配对 → EvictAndAccept；已授权但未配对 → DeferToPairing；
        /// 版本不符或配对被拒 → Reject；其余 → Cancel。
        /// <paramref name="thisTransportDeviceId"/> 与 <paramref name="otherTransportDeviceId"/>
        /// 任一等于新设备 ID（ordinal 比较）时视为同一设备切换。
        /// </summary>
        public static PreemptionAction Resolve(TakeoverResult takeoverResult,
                                               bool isPaired,
                                               string thisTransportDeviceId,
                                               string otherTransportDeviceId,
                                               bool hasActiveConnectionOnThisTransport)
        {
            switch (takeoverResult.Outcome)
            {
                case TakeoverOutcome.Authorized:
                    // Authorization alone is not enough: an unpaired device is sent to pairing
                    // instead of evicting the current connection.
                    if (isPaired)
                        return new PreemptionAction.EvictAndAccept(
                            IsSameDeviceSwitch(takeoverResult.DeviceId,
                                               thisTransportDeviceId,
                                               otherTransportDeviceId),
                            hasActiveConnectionOnThisTransport);
                    return new PreemptionAction.DeferToPairing();

                case TakeoverOutcome.VersionMismatch:
                case TakeoverOutcome.PairingDenied:
                    return new PreemptionAction.Reject();

                case TakeoverOutcome.Cancelled:
                    return new PreemptionAction.Cancel();

                // Any outcome not listed above is treated like a cancellation.
                default:
                    return new PreemptionAction.Cancel();
            }
        }

        /// <summary>
        /// DeviceId 相等判定，允许任一参数为 null 或空串。
        /// 本传输或另一传输的设备 ID 任一命中即 True。
        /// </summary>
        internal static bool IsSameDeviceSwitch(string newDeviceId,
                                               string thisTransportDeviceId,
                                               string otherTransportDeviceId)
        {
            // A null or empty new ID never matches, even when both existing IDs are also empty.
            if (string.IsNullOrEmpty(newDeviceId)) return false;
            // Example: new "A", this transport null and other transport "A" gives true; new "A",
            // this "a" and other null gives false, because the ordinal comparison is
            // case-sensitive.
            return (!string.IsNullOrEmpty(thisTransportDeviceId)
                    && string.Equals(thisTransportDeviceId, newDeviceId, StringComparison.Ordinal))
                || (!string.IsNullOrEmpty(otherTransportDeviceId)
                    && string.Equals(otherTransportDeviceId, newDeviceId, StringComparison.Ordinal));
        }
    }
}
