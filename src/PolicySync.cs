/*
 * Keeps the range policy in agreement between a server and its clients, driven by Tick under a
 * half-second throttle. Each tick notices a new ZNet instance and clears per-connection state. It
 * then registers request and reply handlers on ready peers and resolves which policy applies. On a
 * server it also pushes changes and mirrors the policy into a world global key. The server answers
 * each client request and keeps the asker as a subscriber for later pushes. A client stores a
 * received policy as its wire string, and that string feeds the next resolution.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cylavia.MeadMakeover
{
    /// Shares the range policy between a server and its players. A client asks
    /// the server over the connection's rpc. The server answers and pushes
    /// later changes to those who asked. It also writes the policy to a world
    /// global key for 1.0.0 clients.
    ///
    /// Both wire points use the v1 names.
    internal static class PolicySync
    {
        /// <summary>
        /// Global key name: the server writes it followed by a space and the encoded policy, and
        /// clients read it back through GetGlobalKey.
        /// </summary>
        public const string KeyName = "cylaviamm";
        private const string RequestRpc = "CylaviaMM_RangePolicy_Request_v1";
        private const string PolicyRpc = "CylaviaMM_RangePolicy_v1";

        /// "server" or "local" - whichever is in force right now.
        public static string Source = "local";

        /// <summary>
        /// Earliest unscaledTime at which Tick does work again; setting it to 0 makes the next call
        /// run at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Rpcs whose handlers have been set up; membership prevents double registration and lets
        /// handlers be unregistered once their peer is gone.
        /// </summary>
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        /// <summary>
        /// Server only: connections that asked for the policy, mapped to the time of their last
        /// accepted request, serving as push targets and as the request throttle.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> Subscribers = new Dictionary<ZRpc, float>();
        private static readonly KeyPublishBackoff KeyBackoff = new KeyPublishBackoff();
        private static readonly PolicyRequestSchedule Requests = new PolicyRequestSchedule();
        private static ZNet _net;
        private static string _sent;    // last policy received from a server (wire form)
        private static string _pushed;  // last policy this server sent out

        /// <summary>
        /// Forces the next Tick to run immediately instead of waiting out the throttle.
        /// </summary>
        public static void Refresh()
        {
            _next = 0f;
        }

        public static void Tick()
        {
            MeadConfig cfg = MeadMakeoverPlugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value)
                return;

            float now = Time.unscaledTime;
            if (now < _next)
                return;
            // Example: a tick at 10.2 s runs and sets 10.7, so calls at 10.3 to 10.6 return early.
            _next = now + 0.5f;

            // The throttle has already advanced, so after a logged exception the next attempt
            // comes half a second later.
            try
            {
                // A new connection starts with a clean slate.
                if (!ReferenceEquals(_net, ZNet.instance))
                {
                    // Runs before _net is replaced, so the handlers of the old connection's rpcs
                    // are unregistered first.
                    ResetConnection();
                    _net = ZNet.instance;
                }

                // Registration is per connection, so reconnecting always
                // re-establishes it.
                ServiceRpc(now);

                // Source is refreshed every tick, but the log line and PolicyChanged run only when
                // SetActive reports true.
                RangePolicy policy = Resolve(cfg, out string source);
                Source = source;
                if (RangePolicy.SetActive(policy))
                {
                    MeadMakeoverPlugin.Log.LogInfo(
                        $"Mead Makeover: range policy now {policy.Mode} ({source})");
                    cfg.PolicyChanged();
                }

                // Both run after SetActive, so pushes and the world key use the freshly resolved
                // policy.
                PushIfServer();
                PublishKeyIfServer(now);
            }
            catch (Exception e)
            {
                MeadMakeoverPlugin.Log.LogWarning(
                    "Mead Makeover: range policy sync error: " + e.Message);
            }
        }

        /// <summary>
        /// Gathers inputs for RangePolicy.Resolve: whether a world is loaded, whether this side is
        /// the server, the last policy received over rpc, the world key (read only on clients) and
        /// the local config policy.
        /// </summary>
        private static RangePolicy Resolve(MeadConfig cfg, out string source)
        {
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            bool inGame = net != null && zs != null;

            string serverKey = null;
            if (inGame && !net.IsServer())
                zs.GetGlobalKey(KeyName, out serverKey);

            return RangePolicy.Resolve(
                inGame, inGame && net.IsServer(), _sent, serverKey,
                cfg.LocalPolicy, out source);
        }

        /// Registers the rpc handlers once per connection and, on a client,
        /// asks the server for its policy.
        private static void ServiceRpc(float now)
        {
            ZNet net = _net;
            if (net == null)
                return;

            List<ZNetPeer> peers = net.GetPeers();

            // Rebuilt each pass from ready peers; anything registered but absent from it is
            // treated as disconnected.
            var live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in peers)
            {
                if (peer == null || peer.m_rpc == null || !peer.IsReady())
                    continue;
                live.Add(peer.m_rpc);

                // Add returns false for an rpc already handled, so each connection gets its
                // handlers once. On a client, non-server peers are marked registered but get no
                // handler.
                if (!Registered.Add(peer.m_rpc))
                    continue;

                if (net.IsServer())
                {
                    // The lambda captures peer so OnRequest can check that the calling rpc still
                    // belongs to it.
                    peer.m_rpc.Register<ZPackage>(RequestRpc,
                        (rpc, pkg) => OnRequest(peer, rpc, pkg));
                }
                else if (ReferenceEquals(peer, net.GetServerPeer()))
                {
                    peer.m_rpc.Register<ZPackage>(PolicyRpc, (rpc, pkg) => OnPolicy(rpc, pkg));
                }
            }

            // drop registrations whose connection has gone
            foreach (ZRpc rpc in new List<ZRpc>(Registered))
            {
                if (!live.Contains(rpc))
                {
                    // Handlers are unregistered before the rpc leaves both collections; a copy of
                    // Registered is iterated because entries are removed inside the loop.
                    Forget(rpc);
                    Registered.Remove(rpc);
                    Subscribers.Remove(rpc);
                }
            }

            if (net.IsServer())
                return;

            ZRpc serverRpc = net.GetServerRPC();
            ZNetPeer serverPeer = net.GetServerPeer();
            // A request goes out only after the reply handler is registered, so the answer has
            // somewhere to land.
            if (serverRpc == null || serverPeer == null || !serverPeer.IsReady()
                || !Registered.Contains(serverRpc))
                return;

            // Timing and retry limits belong to PolicyRequestSchedule; once it reports exhaustion,
            // the fallback is logged with the current Source.
            if (Requests.ShouldSend(serverRpc, now))
            {
                var pkg = new ZPackage();
                // OnRequest checks only this package's size and does not read the string.
                pkg.Write("1.0.1");
                pkg.SetPos(0);
                serverRpc.Invoke(RequestRpc, pkg);
            }
            else if (Requests.Exhausted(now))
            {
                MeadMakeoverPlugin.Log.LogInfo(
                    "Mead Makeover: the server did not send a range policy (it runs no Mead Makeover, or 1.0.0): " + Source);
            }
        }

        // ---- server side ------------------------------------------------------

        private static void OnRequest(ZNetPeer peer, ZRpc rpc, ZPackage pkg)
        {
            ZNet net = _net;
            if (net == null || !net.IsServer()
                || peer == null || peer.m_rpc != rpc || !peer.IsReady()
                || pkg == null || pkg.Size() > 1024)
                return;

            // A per-connection request budget.
            float now = Time.unscaledTime;
            // Example: requests at 5.0 and 5.4 s, the second is ignored; one at 6.1 s is answered
            // and becomes the new timestamp. The first request both subscribes the connection and
            // gets an answer.
            if (Subscribers.TryGetValue(rpc, out float last) && now - last < 1f)
                return;
            Subscribers[rpc] = now;

            Send(rpc, RangePolicy.Active.Encode());
        }

        // ---- client side ------------------------------------------------------

        private static void OnPolicy(ZRpc rpc, ZPackage pkg)
        {
            ZNet net = _net;
            if (net == null || net.IsServer())
                return;

            // only the server's connection may set the policy
            if (ReferenceEquals(rpc, null) || !ReferenceEquals(rpc, net.GetServerRPC())
                || pkg == null || pkg.Size() > 1024)
                return;

            try
            {
                string enc = pkg.ReadString();
                // TryAccept only validates here; the raw string is kept and handed to
                // RangePolicy.Resolve on the next tick.
                if (!PolicyWire.TryAccept(enc, out _))
                {
                    MeadMakeoverPlugin.Log.LogWarning(
                        "Mead Makeover: ignored an unreadable range policy from the server");
                    return;
                }
                _sent = enc;
                // Tells the request schedule that the server has replied.
                Requests.MarkAnswered();

                // Act now rather than on the next 0.5 s tick.
                _next = 0f;
            }
            catch (Exception e)
            {
                // A failed read leaves the previous _sent in place; only the exception type is
                // logged.
                MeadMakeoverPlugin.Log.LogWarning("Mead Makeover: range policy message rejected: " + e.GetType().Name);
            }
        }

        /// Pushes a changed policy to the connections that asked.
        private static void PushIfServer()
        {
            ZNet net = _net;
            if (net == null || !net.IsServer())
                return;

            string enc = RangePolicy.Active.Encode();
            // Compared ordinally, unlike the case-insensitive check against the world key.
            if (string.Equals(enc, _pushed, StringComparison.Ordinal))
                return;

            // After ResetConnection, _pushed is null and Subscribers is empty, so the first
            // encoding is only recorded and later changes go to every subscriber.
            bool first = _pushed == null;
            _pushed = enc;

            // the first publish only records the policy
            if (first)
                return;

            foreach (ZRpc rpc in new List<ZRpc>(Subscribers.Keys))
                Send(rpc, enc);

            if (Subscribers.Count > 0)
                MeadMakeoverPlugin.Log.LogInfo(
                    $"Mead Makeover: range policy {RangePolicy.Active.Mode} sent to {Subscribers.Count} client(s)");
        }

        private static void Send(ZRpc rpc, string enc)
        {
            var pkg = new ZPackage();
            pkg.Write(enc);
            pkg.SetPos(0);
            rpc.Invoke(PolicyRpc, pkg);
        }

        private static void Forget(ZRpc rpc)
        {
            try
            {
                // Both names are removed whatever this side registered; any failure is swallowed
                // so ResetConnection keeps looping over the remaining rpcs.
                rpc.Unregister(RequestRpc);
                rpc.Unregister(PolicyRpc);
            }
            catch
            {
            }
        }

        private static void ResetConnection()
        {
            foreach (ZRpc rpc in Registered)
                Forget(rpc);
            Registered.Clear();
            Subscribers.Clear();
            // Clears the request schedule along with _sent, so a new connection asks its server
            // afresh and falls back to the key or local policy until answered.
            Requests.Reset(null);
            _sent = null;
            _pushed = null;
        }

        // ---- 1.0.0 key publication ---------------------------------------------

        /// Publishes the policy through the world's global keys for 1.0.0
        /// clients. The schedule of those attempts is KeyPublishBackoff's concern.
        private static void PublishKeyIfServer(float now)
        {
            // Reads the current instances directly rather than _net.
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || zs == null
                || !net.IsServer() || ZRoutedRpc.instance == null)
                return;

            string enc = RangePolicy.Active.Encode();
            // present is true only when the world key already holds this exact encoding, ignoring
            // case.
            bool present = zs.GetGlobalKey(KeyName, out string current)
                && string.Equals(current, enc, StringComparison.OrdinalIgnoreCase);

            // KeyBackoff turns the time, the encoding and its presence into a step; steps other
            // than Publish and GiveUp do nothing here.
            switch (KeyBackoff.Next(now, enc, present))
            {
                case KeyPublishBackoff.Step.Publish:
                    zs.SetGlobalKey(KeyName + " " + enc);
                    MeadMakeoverPlugin.Log.LogInfo(
                        $"Mead Makeover: range policy written to the world key for 1.0.0 clients ({RangePolicy.Active.Mode}, attempt {KeyBackoff.Attempts} of 3)");
                    break;
                case KeyPublishBackoff.Step.GiveUp:
                    MeadMakeoverPlugin.Log.LogWarning(
                        "Mead Makeover: the world did not keep the range-policy key after 3 writes (another mod blocks global keys, e.g. World Advancement Progression BlockAllGlobalKeys); stopped writing it. 1.0.1 clients get the policy over the network; 1.0.0 clients use the Recommended ranges.");
                    break;
            }
        }
    }
}
