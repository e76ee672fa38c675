using System;

namespace Cylavia.MeadMakeover
{
    /// <summary>Checks a policy value received from the server before it is kept.</summary>
    internal static class PolicyWire
    {
        /// <summary>
        /// The rpc carries the same wire form as the world key, so TryDecode's rules decide: a
        /// value it refuses is never kept, and the earlier policy stays in force.
        /// </summary>
        public static bool TryAccept(string enc, out RangePolicy policy)
        {
            return RangePolicy.TryDecode(enc, out policy);
        }
    }

    /// <summary>
    /// When a client asks its server for the policy: a few requests, spaced out, until one is
    /// answered. A server without Mead Makeover (or a 1.0.0 one) never answers, so the requests
    /// stop and the missing answer is reported once.
    /// </summary>
    internal sealed class PolicyRequestSchedule
    {
        private const int MaxRequests = 3;
        private const float Interval = 2f;

        private ZRpc _rpc;
        private int _sent;
        private float _next;
        private bool _answered;
        private bool _reported;

        public bool ShouldSend(ZRpc rpc, float now)
        {
            // Another server connection starts the count again.
            if (!ReferenceEquals(rpc, _rpc))
                Reset(rpc);
            if (_answered || _sent >= MaxRequests || now < _next)
                return false;
            _sent++;
            _next = now + Interval;
            return true;
        }

        /// <summary>True once, when the last request has had its time and no answer came.</summary>
        public bool Exhausted(float now)
        {
            if (_answered || _reported || _sent < MaxRequests || now < _next)
                return false;
            _reported = true;
            return true;
        }

        public void MarkAnswered()
        {
            _answered = true;
        }

        public void Reset(ZRpc rpc)
        {
            _rpc = rpc;
            _sent = 0;
            _next = 0f;
            _answered = false;
            _reported = false;
        }
    }

    /// <summary>
    /// How often the server writes its policy to the world key while the world does not keep it:
    /// at most three writes of one value, each waiting twice as long as the one before, then one
    /// give-up. A new value starts again.
    /// </summary>
    internal sealed class KeyPublishBackoff
    {
        public enum Step { Wait, Publish, GiveUp }

        private const int MaxAttempts = 3;
        private const float FirstDelay = 5f;

        private string _value;
        private float _next;
        private bool _gaveUp;

        /// <summary>Writes made of the current value (1 to 3 after a Publish).</summary>
        public int Attempts { get; private set; }

        public Step Next(float now, string enc, bool present)
        {
            if (!string.Equals(enc, _value, StringComparison.Ordinal))
            {
                _value = enc;
                Attempts = 0;
                _next = 0f;
                _gaveUp = false;
            }
            // A kept key needs no write, and a later drop of it may be written again.
            if (present)
            {
                Attempts = 0;
                _next = 0f;
                return Step.Wait;
            }
            if (_gaveUp || now < _next)
                return Step.Wait;
            if (Attempts >= MaxAttempts)
            {
                _gaveUp = true;
                return Step.GiveUp;
            }
            _next = now + FirstDelay * (1 << Attempts);
            Attempts++;
            return Step.Publish;
        }
    }
}
