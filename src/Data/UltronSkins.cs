/*
 * Holds the fixed catalogue of fourteen skins, each naming the mesh it uses and the diffuse and
 * emissive texture names to apply. In every entry the two texture lists have the same length, from
 * 5 to 13 depending on the skin. Several skins share another skin's mesh or borrow textures named
 * under another id. NameToken and IconFile turn the id into a localization token and an icon file
 * name.
 */
namespace UltronSurvivor.Data
{
    /// <summary>
    /// A read-only record of one skin; all fields are set once, in the constructor.
    /// </summary>
    public sealed class UltronSkin
    {
        public readonly string Id;
        public readonly string Name;
        /// <summary>
        /// Can differ from Id: Mechanical Phantom and Will of Galacta both use the mesh of 1028101.
        /// </summary>
        public readonly string MeshId;
        /// <summary>
        /// Texture names in list order; the same name can appear at several positions, and Emissive
        /// has the same length in every table entry.
        /// </summary>
        public readonly string[] Diffuse;
        public readonly string[] Emissive;

        /// <summary>
        /// Stores the arrays as passed, without copying, so the readonly fields still expose
        /// mutable contents.
        /// </summary>
        public UltronSkin(string id, string name, string meshId, string[] diffuse, string[] emissive)
        {
            Id = id;
            Name = name;
            MeshId = meshId;
            Diffuse = diffuse;
            Emissive = emissive;
        }

        /// <summary>
        /// For id 1028001 this gives ULTRON_SKIN_1028001_NAME.
        /// </summary>
        public string NameToken
        {
            get { return "ULTRON_SKIN_" + Id + "_NAME"; }
        }

        /// <summary>
        /// For id 1028001 this gives item_skin_1028001.png.
        /// </summary>
        public string IconFile
        {
            get { return "item_skin_" + Id + ".png"; }
        }
    }

    /// <summary>
    /// The single static source of skin definitions.
    /// </summary>
    public static class UltronSkinTable
    {
        /// <summary>
        /// All ids are distinct. Skins sharing a mesh share a texture count: each skin on mesh
        /// 1028301 lists 13 names, each on 1028101 lists 7, and the one on 1028001 lists 6.
        /// </summary>
        public static readonly UltronSkin[] All = new UltronSkin[]
        {
            new UltronSkin("1028001", "Ultron", "1028001", new[] { "T_1028001_Head_D", "T_1028001_Body_D", "T_1028001_Equip_01_D", "T_1028001_Equip_02_D", "T_1028001_Equip_03_D", "T_1028001_Equip_04_D" }, new[] { "T_1028001_Head_E", "T_1028001_Body_E", "T_1028001_Equip_01_E", "T_1028001_Equip_02_E", "T_1028001_Equip_03_E", "T_1028001_Equip_04_E" }),
            new UltronSkin("1028100", "Mechanical Phantom", "1028101", new[] { "T_1028100_Head_D", "T_1028100_Body_D", "T_1028100_Equip_01_D", "T_1028100_Equip_02_D", "T_1028100_Equip_03_D", "T_1028100_Equip_04_D", "T_1028101_Equip_05_D" }, new[] { "T_1028001_Head_E", "T_1028100_Body_E", "T_1028100_Equip_01_E", "T_1028100_Equip_02_E", "T_1028100_Equip_03_E", "", "" }),
            new UltronSkin("1028101", "Golden Ultron", "1028101", new[] { "T_1028101_Head_D", "T_1028101_Body_D", "T_1028101_Equip_01_D", "T_1028101_Equip_02_D", "T_1028101_Equip_03_D", "T_1028101_Equip_04_D", "T_1028101_Equip_05_D" }, new[] { "T_1028001_Head_E", "T_1028001_Body_E", "T_1028001_Equip_01_E", "T_1028001_Equip_02_E", "T_1028001_Equip_03_E", "", "" }),
            new UltronSkin("1028102", "Will of Galacta", "1028101", new[] { "T_1028102_Head_D", "T_1028102_Body_D", "T_1028102_Equip_01_D", "T_1028102_Equip_02_D", "T_1028102_Equip_03_D", "T_1028102_Equip_04_D", "T_1028101_Equip_05_D" }, new[] { "T_1028102_Head_E", "T_1028102_Body_E", "T_1028102_Equip_01_E", "T_1028001_Equip_02_E", "T_1028102_Equip_03_E", "T_Common_Black", "" }),
            new UltronSkin("1028300", "Wasteland Robot", "1028300", new[] { "T_1028300_Head_D", "T_1028300_Body_D", "T_1028300_Equip_01_D", "T_1028300_Equip_02_D", "T_1028300_Equip_03_D", "T_1028300_Equip_04_D", "T_1028300_Equip_05_D", "T_1028300_Equip_05_D", "T_1028300_Equip_03_D", "T_1028300_Equip_01_D", "T_1028300_Body_D", "T_1028300_Head_D" }, new[] { "T_1028300_Head_14_001_E", "T_1028300_Body_14_002_E", "T_1028300_Equip_14_001_E", "", "", "", "T_1028300_Equip_14_002_E", "", "", "", "", "" }),
            new UltronSkin("1028301", "B-Boy Prime", "1028301", new[] { "T_1028301_Equip_02_D", "T_1028301_Body_D", "T_1028301_Head_D", "T_1028301_Head_D", "T_1028301_Equip_03_D", "T_1028301_Equip_D", "T_1028301_Leg_D", "T_1028301_Hand_D", "T_1028301_Hand_D", "T_1028301_Head_D", "T_1028301_Head_D", "T_1028301_Equip_02_D", "T_1028301_Equip_05_D" }, new[] { "", "", "T_1028301_Head_E", "T_1028301_Head_E", "", "", "", "", "", "T_1028301_Head_E", "T_1028301_Head_E", "", "" }),
            new UltronSkin("1028302", "Cybernetic Drip", "1028301", new[] { "T_1028302_Ultron_Equip_02_D", "T_1028302_Ultron_Body_D", "T_1028301_Head_D", "T_1028301_Head_D", "T_1028302_Ultron_Equip_04_D", "T_1028301_Equip_D", "T_1028301_Leg_D", "T_1028301_Hand_D", "T_1028301_Hand_D", "T_1028301_Head_D", "T_1028301_Head_D", "T_1028302_Ultron_Equip_03_D", "T_1028301_Equip_05_D" }, new[] { "T_1028302_Ultron_Equip_02_E", "T_1028302_Ultron_Body_E", "T_1028301_Head_E", "T_1028301_Head_E", "T_1028001_Equip_04_E", "", "", "", "", "T_1028301_Head_E", "T_1028301_Head_E", "T_1028302_Ultron_Equip_03_E", "" }),
            new UltronSkin("1028303", "Mustard Beat", "1028301", new[] { "T_1028303_Equip_02_D", "T_1028303_Body_D", "T_1028303_Head_D", "T_1028303_Head_D", "T_1028303_Equip_03_D", "T_1028303_Equip_D", "T_1028303_Leg_D", "T_1028303_Hand_D", "T_1028303_Hand_D", "T_1028303_Head_D", "T_1028303_Head_D", "T_1028303_Equip_02_D", "T_1028303_Equip_05_D" }, new[] { "", "", "T_1028303_Head_E", "T_1028303_Head_E", "", "", "", "", "", "T_1028303_Head_E", "T_1028303_Head_E", "", "" }),
            new UltronSkin("1028304", "Caramel Crew", "1028301", new[] { "T_1028304_Equip_02_D", "T_1028304_Body_D", "T_1028304_Head_D", "T_1028304_Head_D", "T_1028304_Equip_02_D", "T_1028304_Equip_D", "T_1028304_Leg_D", "T_1028304_Hand_D", "T_1028304_Hand_D", "T_1028304_Head_D", "T_1028304_Head_D", "T_1028304_Equip_02_D", "T_1028304_Equip_05_D" }, new[] { "", "", "T_1028304_Head_E", "T_1028304_Head_E", "", "", "", "", "", "T_1028304_Head_E", "T_1028304_Head_E", "", "" }),
            new UltronSkin("1028500", "X-Tron", "1028500", new[] { "T_1028500_Head_D", "T_1028500_Equip_01_D", "", "T_1028500_Body_D", "T_1028500_Equip_02_D", "", "T_1028500_Equip_04_D", "T_1028500_Equip_03_D" }, new[] { "T_1028500_Head_E", "", "", "", "", "", "", "T_1028001_Equip_03_E" }),
            new UltronSkin("1028502", "Odinforce Ultron", "1028502", new[] { "T_1028502_Hair_D", "T_1028502_Equip_02_D", "", "T_1028502_Equip_01_D", "T_1028502_Equip_01_D", "", "T_1028502_Equip_03_D", "T_1028502_Equip_03_D", "T_1028502_Hair_D", "T_1028502_Cloak_01_D", "T_1028502_Equip_04_D", "T_1028502_Hair_D" }, new[] { "", "", "T_Common_Black", "T_1028502_Equip_01_E", "T_1028502_Equip_01_E", "", "T_1028502_Equip_03_E", "", "", "", "T_1028502_Equip_04_E", "" }),
            new UltronSkin("1028503", "Ultron-15", "1028503", new[] { "T_1028503_Head_D", "T_1028503_Body_02_D", "T_1028503_Body_01_D", "T_1028503_Equip_03_D", "T_1028503_Equip_01_D", "T_1028503_Equip_02_D" }, new[] { "", "", "", "", "", "" }),
            new UltronSkin("1028504", "Avengers: Age of Ultron", "1028504", new[] { "T_1028504_Equip_Head_D", "T_1028504_Equip_05_D", "T_1028504_Equip_02_D", "T_1028504_Equip_03_D", "T_1028504_Equip_04_D" }, new[] { "T_1028504_Equip_01_E", "", "T_1028504_Equip_02_E", "T_1028504_Equip_03_E", "T_1028504_Equip_04_E" }),
            new UltronSkin("1028800", "Infinity Ultron", "1028800", new[] { "T_1028800_Head_D", "T_1028800_Equip_01_D", "T_1028800_Equip_02_D", "T_1028800_Equip_03_D", "T_1028800_Equip_04_D", "T_1028800_Equip_05_D", "T_1028800_Equip_06_D" }, new[] { "", "", "", "", "", "", "" })
        };
    }
}
