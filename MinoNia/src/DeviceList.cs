/*
 * Describes the supported hardware models in a static table of per-model capabilities and names,
 * and maps a model name to a localized alias picked by an index read from a text resource.
 */
using System;

namespace MinoNia {
    internal class DeviceProperty_t {
        public uint ModelCode;          // 型号代码
        public bool UseLua;             // 是否使用Lua
        public bool UseLoadCon;         // 是否使用负载控制板
        public double[] VBUSSampleFreq; // VBUS采样频率列表
        public ScreenType Screen;       // 屏幕类型
        public bool UseRTC;             // 是否使用RTC
        public string ModelName;        // 型号名称
        public bool HasSPIID;           // 是否有SPIID
        public bool HasCaliID;          // 是否有校准ID
        /// <summary>
        /// Indexed by CustomID in GetCustomAliasName; both entries hold five names, so indices 0 to
        /// 4 resolve.
        /// </summary>
        public string[] Alias;          // 各语言型号别名
    }

    internal class m_DeviceProperty {
        // 型号属性
        public static DeviceProperty_t[] Table = new DeviceProperty_t[] {
            new DeviceProperty_t { ModelCode = SemiConstants.ModelCode_TorvevanHardware, UseLua = true, UseLoadCon = true, VBUSSampleFreq = new double[]{0.1, 0.31, 0.5, 0.71, 1.2, 1.78, 3.2},
                Screen = ScreenType.bit4_160128, UseRTC = true, ModelName = "Torvevan", Alias = new string[]{"Torvevan", "KT002", "CT-3", "Torvevan", "XB001A"},
                HasCaliID = true, HasSPIID = true
            },
            new DeviceProperty_t { ModelCode = SemiConstants.ModelCode_YK003CHardware, UseLua = false, UseLoadCon = false, VBUSSampleFreq = new double[]{0.2, 0.5, 1.0, 2.0, 4.0, 8.0},
                Screen = ScreenType.bit16_240135, UseRTC = false, ModelName = "YK003C", Alias = new string[]{"YK003C", "YK003C", "YK003C", "YK003C", "XB001C"},
                HasCaliID = false, HasSPIID = false
            }
        };

        /// <summary>
        /// Returns the alias at position CustomID for a table entry whose ModelName matches exactly
        /// (case-sensitive). It falls back to ModelName when nothing matches or the alias array is
        /// too short: "YK003C" with CustomID 4 gives "XB001C", and with CustomID 5 gives "YK003C".
        /// </summary>
        public static string GetCustomAliasName(string ModelName) {
            // int.Parse throws when the resource text is not a whole number.
            int CustomID = int.Parse(Resources.CustomText.CustomID);
            foreach (DeviceProperty_t d in Table) {
                if (d.ModelName.Equals(ModelName)) {
                    if (d.Alias.Length > CustomID) {
                        return d.Alias[CustomID];
                    }
                }
            }
            return ModelName;
        }
        /// <summary>
        /// Per instance and starts null, unlike the shared static Table.
        /// </summary>
        public DeviceProperty_t Property = null;
    }
}
