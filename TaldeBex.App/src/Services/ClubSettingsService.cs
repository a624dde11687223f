/*
 * Holds the club's branding settings in one static field, backed by the app cache as JSON. The
 * first getter call loads them from the cache. Each getter falls back to a default (logo.png,
 * #1565C0, white, or the separately cached "clubId") when the value is missing or empty.
 */
using TaldeBex.App.Code;
using TaldeBex.App.DataObjects;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TaldeBex.App.Services
{
    /// <summary>
    /// The logo, colours and id of the member's club, kept in the app's cache so the branding
    /// survives a restart. With nothing cached the default logo and colours are used.
    /// </summary>
    public class ClubSettingsService
    {
        const string CacheKey = "ClubSettings";
        static readonly Color DefaultBackColor = Color.FromHex("#1565C0");
        static readonly Color DefaultTextColor = Color.White;

        /// <summary>
        /// Shared by every caller through Settings. Once it is non-null, Load no longer reads the
        /// cache.
        /// </summary>
        static ClubSettings cached;

        public static ClubSettingsService Settings { get; } = new ClubSettingsService();

        public static void UpdateCache(ClubSettings settings)
        {
            cached = settings;
            // The cache write is not awaited, but the in-memory copy is set first, so getters see
            // the new settings at once.
            _ = BaseContentPage.SetInCache(CacheKey, JsonConvert.SerializeObject(settings));
        }

        async Task<ClubSettings> Load()
        {
            if (cached == null)
            {
                var json = await BaseContentPage.GetFromCache(CacheKey);
                // With nothing cached this stays null, and the next call reads the cache again.
                cached = json == null ? null : JsonConvert.DeserializeObject<ClubSettings>(json);
            }
            return cached;
        }

        public async Task<string> GetLogo()
        {
            var logo = (await Load())?.ClubLogo;
            return string.IsNullOrEmpty(logo) ? "logo.png" : logo;
        }

        public async Task<Color> GetControlBackColor()
        {
            return ToColor((await Load())?.ClubBackColour, DefaultBackColor);
        }

        public async Task<Color> GetControlTextColor()
        {
            return ToColor((await Load())?.ClubTextColour, DefaultTextColor);
        }

        public async Task<string> GetClubId()
        {
            // The settings' own ClubId wins; the "clubId" cache entry is used only when the
            // settings are missing or carry no id.
            return (await Load())?.ClubId ?? await BaseContentPage.GetFromCache("clubId");
        }

        static Color ToColor(string hex, Color defaultColor)
        {
            return string.IsNullOrEmpty(hex) ? defaultColor : Color.FromHex(hex);
        }
    }
}
