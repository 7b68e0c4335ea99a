/*
 * Builds per-entry descriptors that pair a factory for a slider UI entry with a storer that writes
 * the slider's float into sSupportParams. The slider factory finds a static SupportInterop method
 * named after the entry id and taking (ref sSupportParams, float), binds it to a delegate once,
 * and throws if no such method exists.
 */
using System;
using DallaNo.Interop;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
    class EntryTypeInfo
    {

        public readonly eEntry id;
        public readonly fnInit init;
        public readonly fnStore store;

        EntryTypeInfo(eEntry entry, fnInit init, fnStore store) {
            this.id = entry;
            this.init = init;
            this.store = store;
        }

        public static EntryTypeInfo slider(eEntry id, String label, XmlConfig.SliderRange range,eLabelContent labelContent=eLabelContent.raw) {
            float[] values = range.valuesArray();
            // defaultIndex is one-based here, so a defaultIndex of 3 selects values[2].
            int defIndex = range.defaultIndex - 1;
            String sid = id.ToString();
            // The method name must equal the enum member's name exactly, and its parameters must
            // be exactly a by-ref sSupportParams followed by a float.
            var method = tpSource.GetMethod(sid, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, sliderSetFloat, null);
            if( method == null) {
                throw new System.ApplicationException(MiscUtils.formatWith("Entry {0} is not implemented", new object[] { sid }));
            }
            fnInit fninit = (ref sSupportParams p) => new SliderEntry(id, label, values, defIndex,labelContent);
            // The delegate is created once per slider, so each store call avoids reflection.
            var fn = (fnSetFloat)(Delegate.CreateDelegate(typeof(fnSetFloat),method));

            fnStore fnstore = (ref sSupportParams p, EntryBase e) =>
            {
                // This cast throws InvalidCastException if the entry passed in is not a
                // SliderEntry.
                SliderEntry ee = (SliderEntry)e;
                fn(ref p, ee.getValue());
            };
            return new EntryTypeInfo(id, fninit, fnstore);
        }

        private static readonly Type   tpSource = typeof(SupportInterop);
        /// <summary>
        /// MakeByRefType is required for GetMethod to match a ref parameter.
        /// </summary>
        private static readonly Type   paramsRef = typeof(sSupportParams).MakeByRefType();
        private static readonly Type[] sliderSetFloat = new Type[] { paramsRef, typeof(float) };
        public delegate EntryBase fnInit(ref sSupportParams p);
        public delegate void fnStore(ref sSupportParams p, EntryBase e);
        private delegate void fnSetFloat(ref sSupportParams p, float val);

    }

}
