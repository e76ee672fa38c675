// Stand-in host part for the game's world: builds the start screen, a hosted, joined or dedicated
// world, players with their visual, skeleton and body models, and prints what they show; written for
// this project. Everything it makes is torn down when the next screen or world is built.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        /// <summary>ZDO field names the host prints by name (fields are stored under their hashes).</summary>
        public static readonly List<string> FieldNames = new List<string> { "cylavia.body", "cylavia.eyes", "cylavia.tattoo", "cylavia.shape" };

        /// <summary>The server's end of a joined world's connection: a test plays the remote server through it.</summary>
        public static ZRpc ServerRpc { get; private set; }

        /// <summary>Every line the game printed (console, messages, saves).</summary>
        public static List<string> Output { get { return GameOutput.Lines; } }

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static string s_mode = "nothing";
        private static long s_nextUid = 100;
        private static int s_others;

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");

        // ---------------------------------------------------------------- screens and worlds

        /// <summary>The start screen of a freshly started game: FejdStartup with its (hidden) new-character screen; no created character waiting.</summary>
        public static void Boot()
        {
            Leave();
            FejdStartup.m_createdProfile = null;
            GameObject go = Track(new GameObject("FejdStartup"));
            FejdStartup fs = go.AddComponent<FejdStartup>();
            fs.m_makePreview = model => MakePlayer("", model, Vector3.zero, null);
            s_mode = "start screen";
        }

        public static void NewCharacter()
        {
            if (FejdStartup.instance == null) Boot();
            FejdStartup.instance.OnCharacterNew();
        }

        public static void CharacterDone()
        {
            if (OnNewCharacterScreen()) FejdStartup.instance.OnNewCharacterDone();
        }

        public static void CharacterCancel()
        {
            if (OnNewCharacterScreen()) FejdStartup.instance.OnNewCharacterCancel();
        }

        /// <summary>The new-character screen's body switch: 0 male, 1 female.</summary>
        public static void Model(int m)
        {
            if (OnNewCharacterScreen()) FejdStartup.instance.SetupCharacterPreview(m == 1 ? 1 : 0);
        }

        /// <summary>A listen server hosted by the named character.</summary>
        public static void Host(string name)
        {
            Leave();
            ZNet net = StartSession(true, false);
            StartLocal(net, name);
            s_mode = "host '" + name + "'";
        }

        /// <summary>A client of a server that runs no plug-in; the world's global keys hold serverKeys.</summary>
        public static void Join(string name, IDictionary<string, string> serverKeys)
        {
            Leave();
            ZNet net = StartSession(false, false);
            ZRpc client, server;
            ZRpc.Pair(out client, out server);
            net.m_peers.Add(new ZNetPeer(client, true) { m_uid = s_nextUid++ });
            ServerRpc = server;
            if (serverKeys != null)
            {
                foreach (KeyValuePair<string, string> kv in serverKeys) ZoneSystem.instance.SetGlobalKey(kv.Key + " " + kv.Value);
            }
            StartLocal(net, name);
            s_mode = "client '" + name + "'";
        }

        /// <summary>A dedicated server: no local player, no camera.</summary>
        public static void Dedicated()
        {
            Leave();
            StartSession(true, true);
            s_mode = "dedicated server";
        }

        /// <summary>On a server, a client connects: returns the client's end of the connection (a test plays the client).</summary>
        public static ZRpc Connect(string peerName)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) throw new InvalidOperationException("no server to connect to");
            ZRpc serverEnd, clientEnd;
            ZRpc.Pair(out serverEnd, out clientEnd);
            net.m_peers.Add(new ZNetPeer(serverEnd, false) { m_uid = s_nextUid++ });
            return clientEnd;
        }

        /// <summary>Another player standing metres from the camera, its ZDO (owned by another session) holding the fields by name.</summary>
        public static void Other(string name, float metres, IDictionary<string, string> zdoFields)
        {
            if (ZNet.instance == null)
            {
                GameOutput.Print("[game] no world: other players need one");
                return;
            }
            var zdo = new ZDO { m_owner = s_nextUid++ };
            if (zdoFields != null)
            {
                foreach (KeyValuePair<string, string> kv in zdoFields) zdo.Set(kv.Key, kv.Value);
            }
            MakePlayer(name, 0, PlaceFromCamera(metres), zdo);
        }

        /// <summary>The local player wears item in slot "chest" or "legs" ("none" takes it off).</summary>
        public static void Equip(string slot, string item)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                GameOutput.Print("[game] no local player to equip");
                return;
            }
            bool chest = string.Equals(slot, "chest", StringComparison.OrdinalIgnoreCase);
            if (!chest && !string.Equals(slot, "legs", StringComparison.OrdinalIgnoreCase))
            {
                GameOutput.Print("[game] unknown slot '" + slot + "' (chest or legs)");
                return;
            }
            p.UnequipItem(chest ? p.m_chestItem : p.m_legItem);
            if (string.IsNullOrEmpty(item) || item == "none")
            {
                GameOutput.Print("[game] " + p.GetPlayerName() + " took off the " + slot);
                return;
            }
            ItemDrop.ItemData.ItemType type = chest ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs;
            ItemDrop.ItemData data = p.GetInventory().AddItem(item, 1, 1, 0, 0L, "");
            if (data != null && data.m_shared.m_itemType != type)
            {
                GameOutput.Print("[game] " + item + " is not worn on the " + slot);
                return;
            }
            if (data == null)
            {
                // An item the world has no prefab for is still worn under its name.
                data = new ItemDrop.ItemData();
                data.m_shared = new ItemDrop.ItemData.SharedData { m_name = item, m_itemType = type };
                p.GetInventory().AddItem(data);
            }
            p.EquipItem(data);
            GameOutput.Print("[game] " + p.GetPlayerName() + " wears " + item + " (" + slot.ToLowerInvariant() + ")");
        }

        /// <summary>Types a line into the game's console.</summary>
        public static void Console(string text)
        {
            if (Terminal.instance == null)
            {
                GameOutput.Print("[console] no console here (host or join a world first)");
                return;
            }
            Terminal.instance.TryRunCommand(text);
        }

        /// <summary>A player by name (local, preview or other), or null.</summary>
        public static Player FindPlayer(string name)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerName() == name) return p;
            }
            return null;
        }

        // ---------------------------------------------------------------- show

        /// <summary>The world and, for each player, what it holds and how it is drawn.</summary>
        public static List<string> Describe()
        {
            foreach (string n in FieldNames) ZDO.RegisterName(n);
            var lines = new List<string>();
            ZNet net = ZNet.instance;
            string world = "world: " + s_mode;
            if (net != null)
            {
                world += " | " + (net.IsDedicated() ? "dedicated" : net.IsServer() ? "server" : "client")
                    + ", admin or host: " + (net.LocalPlayerIsAdminOrHost() ? "yes" : "no")
                    + ", peers: " + net.GetPeers().Count;
            }
            if (ZoneSystem.instance != null)
            {
                List<string> keys = ZoneSystem.instance.GetGlobalKeys();
                world += " | global keys: " + (keys.Count == 0 ? "(none)" : string.Join(", ", keys));
            }
            if (FejdStartup.instance != null)
                world += " | new-character screen: " + (FejdStartup.instance.m_newCharacterPanel.activeInHierarchy ? "up" : "down");
            if (FejdStartup.m_createdProfile != null) world += " | created character waiting for a world";
            lines.Add(world);
            PlayerProfile created = FejdStartup.m_createdProfile;
            if (created != null)
            {
                var cd = new List<string>();
                foreach (KeyValuePair<string, string> kv in created.m_customData) cd.Add(kv.Key + "=" + kv.Value);
                cd.Sort(string.CompareOrdinal);
                lines.Add("created character: model " + created.m_model + "; custom data: " + (cd.Count == 0 ? "(none)" : string.Join("; ", cd)));
            }

            Player local = Player.m_localPlayer;
            Player preview = FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
            if (local != null) DescribePlayer(lines, local, "local");
            if (preview != null) DescribePlayer(lines, preview, "preview");
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == local || p == preview) continue;
                DescribePlayer(lines, p, "other");
            }
            return lines;
        }

        private static void DescribePlayer(List<string> lines, Player p, string role)
        {
            string name = p.GetPlayerName().Length > 0 ? p.GetPlayerName() : "(unnamed)";
            string where = "";
            Transform cam = CameraTransform();
            if (role == "other" && cam != null) where = ", " + F(Vector3.Distance(cam.position, p.transform.position), "0.0") + " m from the camera";
            lines.Add("player " + name + " (" + role + "): id " + p.GetPlayerID() + ", model " + p.GetPlayerModel() + where);

            var data = new List<string>();
            foreach (KeyValuePair<string, string> kv in p.m_customData) data.Add(kv.Key + "=" + kv.Value);
            data.Sort(string.CompareOrdinal);
            lines.Add("  custom data: " + (data.Count == 0 ? "(none)" : string.Join("; ", data)));

            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) lines.Add("  zdo: (none)");
            else
            {
                var fields = new List<string>();
                foreach (KeyValuePair<string, string> kv in nv.GetZDO().FieldsByName()) fields.Add(kv.Key + "=" + kv.Value);
                lines.Add("  zdo" + (nv.IsOwner() ? " (ours)" : "") + ": " + (fields.Count == 0 ? "(empty)" : string.Join("; ", fields)));
            }

            GameObject visual = p.GetVisual();
            var sb = new StringBuilder("  visual scale ");
            sb.Append(visual != null ? V(visual.transform.localScale) : "-");
            foreach (string bone in new[] { "Hips", "Spine1", "LeftUpLeg" })
            {
                Transform t = visual != null ? FindDeep(visual.transform, bone) : null;
                sb.Append("; " + bone + " " + (t != null ? V(t.localScale) : "-"));
            }
            lines.Add(sb.ToString());

            VisEquipment vis = p.GetComponent<VisEquipment>();
            int model = p.GetPlayerModel();
            bool baked = false, shaped = false;
            if (vis != null && vis.m_bodyModel != null)
            {
                Material[] mats = vis.m_bodyModel.materials;
                Texture cur = mats != null && mats.Length > 0 && mats[0] != null ? mats[0].GetTexture(MainTex) : null;
                baked = cur != BodyTexture(model);
                shaped = vis.m_bodyModel.sharedMesh != BodyMesh(model);
            }
            lines.Add("  baked texture: " + (baked ? "yes" : "no") + "; shape mesh: " + (shaped ? "yes" : "no")
                + "; chest " + ItemName(p.m_chestItem) + ", legs " + ItemName(p.m_legItem));
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            if (item == null) return "-";
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        private static string F(float v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + F(v.x, "0.000") + ", " + F(v.y, "0.000") + ", " + F(v.z, "0.000") + ")"; }

        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // ---------------------------------------------------------------- building

        private static GameObject Track(GameObject go)
        {
            s_objects.Add(go);
            return go;
        }

        private static bool OnNewCharacterScreen()
        {
            if (FejdStartup.instance != null && FejdStartup.instance.m_newCharacterPanel.activeInHierarchy) return true;
            GameOutput.Print("[game] the new-character screen is not up");
            return false;
        }

        /// <summary>Destroys whatever screen or world was built before.</summary>
        private static void Leave()
        {
            if (ServerRpc != null) ServerRpc.Close();
            ServerRpc = null;
            // Children first is not needed: destroying a root takes its children with it.
            for (int i = s_objects.Count - 1; i >= 0; i--)
            {
                if (s_objects[i] != null) UnityEngine.Object.Destroy(s_objects[i]);
            }
            s_objects.Clear();
            ZRoutedRpc.instance = null;
            s_others = 0;
            s_mode = "nothing";
        }

        private static string SaveFolder()
        {
            string root = BepInEx.Paths.BepInExRootPath;
            if (!string.IsNullOrEmpty(root)) return Path.GetDirectoryName(Path.GetFullPath(root));
            return Directory.GetCurrentDirectory();
        }

        /// <summary>The session objects every world has: network, zones, game, items, HUD.</summary>
        private static ZNet StartSession(bool server, bool dedicated)
        {
            GameObject main = Track(new GameObject("_GameMain"));
            ZNet net = main.AddComponent<ZNet>();
            net.m_isServer = server;
            net.m_isDedicated = dedicated;
            net.m_uid = s_nextUid++;
            main.AddComponent<ZoneSystem>();
            new ZRoutedRpc();
            Game game = main.AddComponent<Game>();
            game.m_saveDir = SaveFolder();
            ObjectDB db = main.AddComponent<ObjectDB>();
            AddItemPrefab(db, "ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 1);
            AddItemPrefab(db, "ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 1);
            AddItemPrefab(db, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 1);
            AddItemPrefab(db, "ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, 1);
            AddItemPrefab(db, "Wood", ItemDrop.ItemData.ItemType.Material, 50);
            AddItemPrefab(db, "Stone", ItemDrop.ItemData.ItemType.Material, 50);
            return net;
        }

        private static void AddItemPrefab(ObjectDB db, string name, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            GameObject prefab = Track(new GameObject(name));
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack, m_itemType = type };
            drop.m_itemData.m_dropPrefab = prefab;
            // Prefabs are templates, not objects in the scene.
            prefab.SetActive(false);
            db.m_items.Add(prefab);
        }

        /// <summary>The local player (from the created character, else the saved profile of that name, else new), its HUD, camera and console.</summary>
        private static void StartLocal(ZNet net, string name)
        {
            string dir = SaveFolder();
            PlayerProfile profile;
            if (FejdStartup.m_createdProfile != null)
            {
                // The character just created gets this name and is saved under it, as creating one does.
                profile = FejdStartup.m_createdProfile;
                FejdStartup.m_createdProfile = null;
                profile.m_playerName = name;
                if (profile.m_playerID == 0) profile.m_playerID = IdFor(name);
                profile.Save(dir);
            }
            else
            {
                profile = PlayerProfile.Load(dir, name) ?? new PlayerProfile { m_playerName = name, m_playerID = IdFor(name) };
            }
            Game.instance.m_playerProfile = profile;
            net.m_hostId = profile.m_playerID.ToString(CultureInfo.InvariantCulture);

            GameObject hud = Track(new GameObject("Hud"));
            hud.AddComponent<Hud>();
            hud.AddComponent<MessageHud>();

            Player p = MakePlayer(name, profile.m_model, Vector3.zero, new ZDO { m_owner = net.m_uid });
            p.m_playerID = profile.m_playerID;
            p.m_customData = new Dictionary<string, string>(profile.m_customData);
            Player.m_localPlayer = p;
            p.gameObject.AddComponent<PlayerController>();

            GameObject cam = Track(new GameObject("Main Camera"));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            GameCamera gc = cam.AddComponent<GameCamera>();
            cam.transform.position = p.transform.position + gc.m_offset;

            // The console starts with the world (InitTerminal runs from its Awake).
            Track(new GameObject("Console")).AddComponent<Terminal>();
        }

        private static long IdFor(string name)
        {
            return 1000000L + (name.GetStableHashCode() & 0xFFFFFF);
        }

        private static Transform CameraTransform()
        {
            if (GameCamera.instance != null) return GameCamera.instance.transform;
            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>A spot on the ground metres from the camera, each new player in another direction.</summary>
        private static Vector3 PlaceFromCamera(float metres)
        {
            Transform cam = CameraTransform();
            Vector3 c = cam != null ? cam.position : Vector3.zero;
            float angle = 0.6f * s_others++;
            float h = c.y;
            if (metres < Math.Abs(h)) return new Vector3(c.x, h - Math.Sign(h) * metres, c.z);
            float r = (float)Math.Sqrt(metres * metres - h * h);
            return new Vector3(c.x + r * (float)Math.Sin(angle), 0f, c.z + r * (float)Math.Cos(angle));
        }

        // ---------------------------------------------------------------- players

        // The skeleton: name, parent, position relative to the parent (metres; the root stands at 0).
        private static readonly string[] BoneNames =
        {
            "Hips", "Spine", "Spine1", "Spine2", "Neck", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm",
            "LeftForeArm", "RightForeArm", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot"
        };
        private static readonly string[] BoneParents =
        {
            null, "Hips", "Spine", "Spine1", "Spine2", "Spine2", "Spine2", "LeftShoulder", "RightShoulder",
            "LeftArm", "RightArm", "Hips", "Hips", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg"
        };
        private static readonly float[,] BoneOffsets =
        {
            { 0f, 1.0f, 0f }, { 0f, 0.1f, 0f }, { 0f, 0.15f, 0f }, { 0f, 0.15f, 0f }, { 0f, 0.15f, 0f },
            { -0.06f, 0.08f, 0f }, { 0.06f, 0.08f, 0f }, { -0.12f, 0f, 0f }, { 0.12f, 0f, 0f },
            { -0.28f, 0f, 0f }, { 0.28f, 0f, 0f }, { -0.1f, -0.05f, 0f }, { 0.1f, -0.05f, 0f },
            { 0f, -0.45f, 0f }, { 0f, -0.45f, 0f }, { 0f, -0.5f, 0f }, { 0f, -0.5f, 0f }
        };

        /// <summary>
        /// A player as the game builds one: root with Player, ZNetView (zdo may be null: not networked),
        /// VisEquipment and a capsule; an eye point; a "Visual" holding the "Armature" skeleton and the
        /// skinned body showing the chosen model.
        /// </summary>
        public static Player MakePlayer(string name, int model, Vector3 position, ZDO zdo)
        {
            GameObject go = Track(new GameObject(name.Length > 0 ? name : "Player"));
            go.transform.position = position;
            Player p = go.AddComponent<Player>();
            p.m_playerName = name;
            if (name.Length > 0) p.m_playerID = IdFor(name);
            ZNetView nv = go.AddComponent<ZNetView>();
            nv.m_zdo = zdo;
            CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0f, 0.9f, 0f);
            cap.height = 1.8f;
            cap.radius = 0.3f;

            GameObject eye = new GameObject("EyePos");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.65f, 0.1f);
            p.m_eye = eye.transform;

            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            p.m_visual = visual;
            GameObject armature = new GameObject("Armature");
            armature.transform.SetParent(visual.transform, false);
            var bones = new Transform[BoneNames.Length];
            for (int i = 0; i < BoneNames.Length; i++)
            {
                GameObject b = new GameObject(BoneNames[i]);
                Transform parent = BoneParents[i] == null ? armature.transform : bones[Array.IndexOf(BoneNames, BoneParents[i])];
                b.transform.SetParent(parent, false);
                b.transform.localPosition = new Vector3(BoneOffsets[i, 0], BoneOffsets[i, 1], BoneOffsets[i, 2]);
                bones[i] = b.transform;
            }

            GameObject body = new GameObject("body");
            body.transform.SetParent(visual.transform, false);
            SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.bones = bones;
            // The renderer gets its own copy of the material, so painting it never touches the model's.
            smr.sharedMaterial = new Material(BodyMaterial(model == 1 ? 1 : 0));

            VisEquipment vis = go.AddComponent<VisEquipment>();
            vis.m_bodyModel = smr;
            vis.m_models = new[]
            {
                new VisEquipment.PlayerModel { m_mesh = BodyMesh(0), m_baseMaterial = BodyMaterial(0) },
                new VisEquipment.PlayerModel { m_mesh = BodyMesh(1), m_baseMaterial = BodyMaterial(1) }
            };
            vis.SetModel(model == 1 ? 1 : 0);
            return p;
        }

        // ---------------------------------------------------------------- body model assets

        // One mesh, texture and material per model (0 male, 1 female), shared by every player as the
        // game's assets are.
        private static readonly Mesh[] s_meshes = new Mesh[2];
        private static readonly Texture2D[] s_textures = new Texture2D[2];
        private static readonly Material[] s_materials = new Material[2];

        private static Mesh BodyMesh(int model)
        {
            if (s_meshes[model] == null) s_meshes[model] = BuildBodyMesh(model);
            return s_meshes[model];
        }

        private static Texture2D BodyTexture(int model)
        {
            if (s_textures[model] == null)
            {
                // A blank placeholder for the body art.
                var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false, false);
                tex.name = model == 0 ? "body_male_d" : "body_female_d";
                var pixels = new Color32[256 * 256];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 128, 255);
                tex.SetPixels32(pixels);
                tex.Apply(false, false);
                s_textures[model] = tex;
            }
            return s_textures[model];
        }

        private static Material BodyMaterial(int model)
        {
            if (s_materials[model] == null || s_materials[model].GetTexture(MainTex) != BodyTexture(model))
            {
                // The player shader declares the body texture and the skin tint.
                var mat = new Material(new Shader("Custom/Player", "_MainTex", "_SkinColor"));
                mat.name = model == 0 ? "PlayerMale" : "PlayerFemale";
                mat.SetTexture(MainTex, BodyTexture(model));
                mat.SetColor(SkinColor, new Color(0.93f, 0.78f, 0.68f, 1f));
                s_materials[model] = mat;
            }
            return s_materials[model];
        }

        // The model's mesh units: 1/95 m, z up, the front towards -y (as the body art is authored).
        private const float MeshUnit = 95f;
        private const int Columns = 32;

        /// <summary>
        /// A placeholder body: an elliptic tube from the feet to the head, rings closer together over
        /// the torso; each vertex weighted to the bone of its height (legs by side), blended near the
        /// joints, so the chest carries Spine1/Spine2 and the seat Hips/UpLeg weight.
        /// </summary>
        private static Mesh BuildBodyMesh(int model)
        {
            var heights = new List<float>();
            for (int i = 0; i <= 8; i++) heights.Add(0.1f * i);
            for (int i = 1; i <= 26; i++) heights.Add(0.8f + 0.03f * i);
            heights.Add(1.65f);
            heights.Add(1.75f);
            heights.Add(1.85f);
            float torsoHalfWidth = model == 0 ? 0.18f : 0.17f;

            int count = heights.Count * Columns;
            var verts = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            var weights = new BoneWeight[count];
            for (int r = 0; r < heights.Count; r++)
            {
                float h = heights[r];
                float a, b;
                if (h < 0.85f) { a = 0.15f; b = 0.09f; }
                else if (h < 1.6f) { a = torsoHalfWidth; b = 0.14f; }
                else { a = 0.09f; b = 0.1f; }
                for (int c = 0; c < Columns; c++)
                {
                    double phi = 2.0 * Math.PI * c / Columns;
                    float x = a * (float)Math.Sin(phi);
                    float front = b * (float)Math.Cos(phi);
                    float nx = (float)Math.Sin(phi) / a, nf = (float)Math.Cos(phi) / b;
                    float len = (float)Math.Sqrt(nx * nx + nf * nf);
                    int v = r * Columns + c;
                    verts[v] = new Vector3(x / MeshUnit, -front / MeshUnit, h / MeshUnit);
                    normals[v] = new Vector3(nx / len, -nf / len, 0f);
                    uv[v] = new Vector2((float)c / Columns, h / 1.85f);
                    weights[v] = WeightAt(h, x);
                }
            }

            var tris = new List<int>();
            for (int r = 0; r + 1 < heights.Count; r++)
            {
                for (int c = 0; c < Columns; c++)
                {
                    int a0 = r * Columns + c, a1 = r * Columns + (c + 1) % Columns;
                    int b0 = a0 + Columns, b1 = a1 + Columns;
                    AddOutward(tris, verts, a0, a1, b1);
                    AddOutward(tris, verts, a0, b1, b0);
                }
            }

            var bindposes = new Matrix4x4[BoneNames.Length];
            for (int i = 0; i < bindposes.Length; i++) bindposes[i] = Matrix4x4.identity;

            var mesh = new Mesh();
            mesh.name = model == 0 ? "body_male" : "body_female";
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.boneWeights = weights;
            mesh.bindposes = bindposes;
            mesh.subMeshCount = 1;
            mesh.SetTriangles(tris.ToArray(), 0, true);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Adds the triangle wound so its face points away from the body's axis.</summary>
        private static void AddOutward(List<int> tris, Vector3[] v, int a, int b, int c)
        {
            Vector3 ab = v[b] - v[a], ac = v[c] - v[a];
            float nx = ab.y * ac.z - ab.z * ac.y, ny = ab.z * ac.x - ab.x * ac.z;
            float ox = v[a].x + v[b].x + v[c].x, oy = v[a].y + v[b].y + v[c].y;
            if (nx * ox + ny * oy >= 0f) { tris.Add(a); tris.Add(b); tris.Add(c); }
            else { tris.Add(a); tris.Add(c); tris.Add(b); }
        }

        // Bone index (into BoneNames) by height, from the feet up; legs by side.
        private static readonly float[] Joints = { 0.1f, 0.5f, 0.9f, 1.08f, 1.22f, 1.36f, 1.52f };

        private static BoneWeight WeightAt(float h, float x)
        {
            bool left = x < 0f;
            int[] chain =
            {
                Array.IndexOf(BoneNames, left ? "LeftFoot" : "RightFoot"),
                Array.IndexOf(BoneNames, left ? "LeftLeg" : "RightLeg"),
                Array.IndexOf(BoneNames, left ? "LeftUpLeg" : "RightUpLeg"),
                Array.IndexOf(BoneNames, "Hips"),
                Array.IndexOf(BoneNames, "Spine"),
                Array.IndexOf(BoneNames, "Spine1"),
                Array.IndexOf(BoneNames, "Spine2"),
                Array.IndexOf(BoneNames, "Neck")
            };
            int seg = 0;
            while (seg < Joints.Length && h >= Joints[seg]) seg++;
            var w = new BoneWeight { boneIndex0 = chain[seg], weight0 = 1f };
            // Near a joint the weight is shared with the bone across it.
            const float band = 0.03f;
            for (int j = 0; j < Joints.Length; j++)
            {
                float d = h - Joints[j];
                if (Math.Abs(d) >= band) continue;
                float t = (d + band) / (2f * band);
                w.boneIndex0 = chain[j];
                w.weight0 = 1f - t;
                w.boneIndex1 = chain[j + 1];
                w.weight1 = t;
                break;
            }
            return w;
        }
    }
}
