/*
 * Returns the localized label text for the fields of several kinds of objects, such as names,
 * paths, comments and destinations. Each method passes one ClientCommonLocalization.Name value to
 * ClientCommonLocalization.GetString and stores nothing, so the text comes from whatever that
 * lookup returns at call time. Adding a field means adding a matching Name value and a method of
 * the same shape.
 */
namespace Codice.Client.Common
{
    public class LocalizedField
    {
        public static string GetWkNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.WkNameField);
        }

        public static string GetWkPathField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.WkPathField);
        }

        public static string GetRepNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.RepNameField);
        }

        public static string GetRepSpecField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.RepSpecField);
        }

        public static string GetBrNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.BrNameField);
        }

        public static string GetCommentField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.CommentField);
        }

        public static string GetMkNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.MkNameField);
        }

        public static string GetAttNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.AttNameField);
        }

        public static string GetTriggerNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.TriggerNameField);
        }

        public static string GetItemNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.ItemNameField);
        }

        public static string GetItemPathField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.ItemPathField);
        }

        public static string GetDestinationField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.DestinationField);
        }

        public static string GetObjectNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.ObjectNameField);
        }

        public static string GetReviewNameField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.ReviewNameField);
        }

        public static string GetSecuredPathTagField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.SecuredPathTagField);
        }

        public static string GetSecuredPathField()
        {
            return ClientCommonLocalization.GetString(
                ClientCommonLocalization.Name.SecuredPathField);
        }
    }
}
