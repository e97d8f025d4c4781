// Stand-in for GameCreator's save system: the host creates the manager and loads or saves slots.
using System;

namespace GameCreator.Runtime.Common
{
    public class SaveLoadManager
    {
        public static SaveLoadManager Instance { get; set; }

        public event Action<int> EventAfterSave;

        // -1 until a slot is loaded or saved.
        public int SlotLoaded { get; private set; } = -1;

        public void Load(int slot) => SlotLoaded = slot;

        public void Save(int slot)
        {
            SlotLoaded = slot;
            EventAfterSave?.Invoke(slot);
        }
    }
}
