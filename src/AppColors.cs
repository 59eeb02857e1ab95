/*
 * Holds the colours that the views in the shown code are built with, so the look can be changed in
 * one place. The fields are static and writable. Views copy a colour when they are created, so a
 * change reaches only views made after it.
 */
using Xamarin.Forms;

namespace TelroRel
{
    public static class AppColors
    {
        public static Color Back = Color.White;
        public static Color Text = Color.Black;
        public static Color LabelText = Color.FromHex("#333333");
        public static Color ButtonBack = Color.FromHex("#1565C0");
        public static Color ButtonText = Color.White;
        public static Color EntryText = Color.Black;
        public static Color EntryBack = Color.FromHex("#F2F2F2");
        public static Color PlaceholdersText = Color.Gray;
        /// <summary>
        /// Waiting has the same value as ButtonBack, but each is its own field and must be changed
        /// separately to keep them alike.
        /// </summary>
        public static Color Waiting = Color.FromHex("#1565C0");
        public static Color ListViewSelected = Color.FromHex("#BBDEFB");
        public static Color ListViewSeparatorColor = Color.LightGray;
        public static Color BadgeColor = Color.Red;
        public static Color BadgeTabColor = Color.Red;
        public static Color BadgeTextColor = Color.White;
        public static Color ChatMe = Color.FromHex("#DCF8C6");
        public static Color ChatOther = Color.FromHex("#ECEFF1");
        public static Color ChatDate = Color.Gray;
        public static Color ChatNewMark = Color.Red;
        public static Color ChatText = Color.Black;
        public static Color ChatLink = Color.Blue;
    }
}
