// Stand-in for the game's database ids and entities (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        // Built-in content uses this mod id.
        public const int _LANDFALL_CONTENT = -1;

        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id)
        {
            m_modID = modID;
            m_ID = id;
        }

        public bool IsDefaultID() => m_modID == 0 && m_ID == 0;

        public bool Equals(DatabaseID other) => m_modID == other.m_modID && m_ID == other.m_ID;

        public override bool Equals(object obj) => obj is DatabaseID other && Equals(other);

        public override int GetHashCode() => unchecked(m_modID * 397 ^ m_ID);

        public static bool operator ==(DatabaseID a, DatabaseID b) => a.Equals(b);

        public static bool operator !=(DatabaseID a, DatabaseID b) => !a.Equals(b);

        public override string ToString() => m_modID + "_" + m_ID;
    }

    [Serializable]
    public class DatabaseEntity
    {
        static readonly System.Random s_ids = new System.Random();

        [SerializeField] DatabaseID m_guid;
        [SerializeField] string m_name;
        [SerializeField] string m_unlockKey;
        [SerializeField] string m_spriteIconPath;
        [SerializeField] WorkshopContentType m_contentType;
        [NonSerialized] Sprite m_spriteIcon;

        public DatabaseEntity()
        {
        }

        public DatabaseEntity(WorkshopContentType contentType)
        {
            m_contentType = contentType;
        }

        public DatabaseID GUID
        {
            get => m_guid;
            set => m_guid = value;
        }

        public string Name
        {
            get => m_name;
            set => m_name = value;
        }

        public Sprite SpriteIcon => m_spriteIcon;

        public DatabaseEntity ShallowCopy() => (DatabaseEntity)MemberwiseClone();

        // A fresh id in the same mod space; zero is skipped so the id never reads as default.
        public void GenerateNewID()
        {
            int id;
            lock (s_ids) do id = s_ids.Next(int.MinValue, int.MaxValue); while (id == 0 || id == m_guid.m_ID);
            m_guid = new DatabaseID(m_guid.m_modID, id);
        }

        public void SetUnlockKey(string key) => m_unlockKey = key;

        public void SetSpriteIcon(Sprite sprite) => m_spriteIcon = sprite;

        public void SetSpriteIconPath(string path) => m_spriteIconPath = path;

        public string GetSpriteIconPath() => m_spriteIconPath;

        // Hands over the icon: the stored sprite, or else the picture at the icon path, read once and kept.
        public void GetSpriteIconAsync(Action<Sprite> callback)
        {
            if (m_spriteIcon == null && !string.IsNullOrEmpty(m_spriteIconPath) && System.IO.File.Exists(m_spriteIconPath))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(System.IO.File.ReadAllBytes(m_spriteIconPath)))
                    m_spriteIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
            }
            callback?.Invoke(m_spriteIcon);
        }
    }
}
