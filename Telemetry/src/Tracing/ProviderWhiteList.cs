/*
 * Holds two fixed provider lists built into the program: 32 WPP providers, each created with 16
 * and uint.MaxValue, and a single HDX provider created with 5 and uint.MaxValue. Neither list
 * reads the registry or changes size, so callers get the same entries on every run, in contrast to
 * the registry-driven lists.
 */
using System;

namespace Telemetry.Tracing
{
    public static class ProviderWhiteList
    {
        /// <summary>
        /// Built once during static initialization. readonly only stops the field being reassigned,
        /// not its elements being replaced, and the getter hands out this array itself, so writing
        /// to an element changes what every later caller of WppProviders sees.
        /// </summary>
        private static readonly AotProvider[] _wppProviders =
        {
            new AotProvider(new Guid("F9ABE5BC-BFDF-4DA0-8459-7021088E9D90"), 16, uint.MaxValue),
            new AotProvider(new Guid("D062513E-0D1F-4033-8CA0-B2AC667B3DB8"), 16, uint.MaxValue),
            new AotProvider(new Guid("81300CC3-B200-482A-AFF0-7B2DDAEC3B80"), 16, uint.MaxValue),
            new AotProvider(new Guid("3390CA1B-978D-4E21-AB7E-8A88E3F870A5"), 16, uint.MaxValue),
            new AotProvider(new Guid("410E4FF4-A84C-47C2-AD43-ACC4301C0CC6"), 16, uint.MaxValue),
            new AotProvider(new Guid("4F2A8C68-C3D0-45D6-91E5-8642286FBA22"), 16, uint.MaxValue),
            new AotProvider(new Guid("18A4FF27-572C-4485-B22D-FEAFAD146277"), 16, uint.MaxValue),
            new AotProvider(new Guid("DBB3B3F7-4B2E-4924-A66C-56BB09EA3F50"), 16, uint.MaxValue),
            new AotProvider(new Guid("4A847AAF-731C-4CE7-8818-7648D27BBE50"), 16, uint.MaxValue),
            new AotProvider(new Guid("84CC211A-D445-4D6A-AC5C-CDDBE1784032"), 16, uint.MaxValue),
            new AotProvider(new Guid("0BD46594-2503-4433-82E1-F8C8C7235468"), 16, uint.MaxValue),
            new AotProvider(new Guid("1641F638-6E86-4131-9970-0050B6620AAE"), 16, uint.MaxValue),
            new AotProvider(new Guid("6E9BDD27-52FC-4277-8B1B-803AE344E268"), 16, uint.MaxValue),
            new AotProvider(new Guid("3D359216-46A4-4D2D-9E1B-26618407D4D1"), 16, uint.MaxValue),
            new AotProvider(new Guid("27D5258D-65C1-4661-92A6-1B26E4F6CE0F"), 16, uint.MaxValue),
            new AotProvider(new Guid("EBFE6B2F-926A-4F04-866F-8C76C1D1E9A1"), 16, uint.MaxValue),
            new AotProvider(new Guid("88C68FD3-8947-41A4-A4A5-D97102C63318"), 16, uint.MaxValue),
            new AotProvider(new Guid("F19DF9F7-7FE5-4A02-8B0E-D50634C8DA04"), 16, uint.MaxValue),
            new AotProvider(new Guid("B9B1641F-39C2-4FFD-BEF7-1257F007119D"), 16, uint.MaxValue),
            new AotProvider(new Guid("FB10E57D-5371-40D4-B328-F521E68F3468"), 16, uint.MaxValue),
            new AotProvider(new Guid("E270DF86-DB06-4172-842B-E0CF6AB1C0EE"), 16, uint.MaxValue),
            new AotProvider(new Guid("55830724-863A-46D9-AD11-4631528E991B"), 16, uint.MaxValue),
            new AotProvider(new Guid("307D212F-8F65-4CC4-A297-3FBE916AFA86"), 16, uint.MaxValue),
            new AotProvider(new Guid("40668637-C147-4123-8BEE-9C005881D302"), 16, uint.MaxValue),
            new AotProvider(new Guid("33195324-83DF-43B4-8A67-DEFDF24E3E0F"), 16, uint.MaxValue),
            new AotProvider(new Guid("C43F5E98-B888-4822-83FE-D9728955C980"), 16, uint.MaxValue),
            new AotProvider(new Guid("3C732E8C-B146-49AD-A4F8-56557BA141B2"), 16, uint.MaxValue),
            new AotProvider(new Guid("7140CC8D-DEB2-4D97-A745-C32730264DC6"), 16, uint.MaxValue),
            new AotProvider(new Guid("88B8B235-37D8-4C86-AEE1-ED5DD9E6271C"), 16, uint.MaxValue),
            new AotProvider(new Guid("9579D8F8-BEB4-46AA-AC55-4B36E3B0BD71"), 16, uint.MaxValue),
            new AotProvider(new Guid("5C6E9FB1-8DC5-439A-A8E8-5EB85FA6A7C8"), 16, uint.MaxValue),
            new AotProvider(new Guid("AA38A6D8-FEA5-47D3-9F20-09CBF004E5F3"), 16, uint.MaxValue)
        };

        /// <summary>
        /// A single entry, created with 5 where the WPP list uses 16.
        /// </summary>
        private static readonly AotProvider[] _hdxProviders =
        {
            new AotProvider(new Guid("C4830C11-6944-44A9-9363-03BB6F93000F"), 5, uint.MaxValue),
        };

        /// <summary>
        /// Returns the shared array instance, not a copy; callers that need to edit the list should
        /// copy it first to keep the stored entries unchanged.
        /// </summary>
        public static AotProvider[] WppProviders
        {
            get
            {
                return _wppProviders;
            }
        }

        /// <summary>
        /// Returns the shared array in the same way as WppProviders, with the same caution about
        /// editing its elements.
        /// </summary>
        public static AotProvider[] HDXProviders
        {
            get
            {
                return _hdxProviders;
            }
        }
    }
}
