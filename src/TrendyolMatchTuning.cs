/*
 * Holds process-wide tuning switches and limits as public static fields, and Describe renders
 * their current values as one pipe-separated line of key=value pairs. The fields are not
 * read-only, so any code may change them at runtime, and Describe shows whatever values they hold
 * when it is called.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    internal static class TrendyolMatchTuning
    {
        public static bool DistillProductEmbeddingText = true;

        public static bool UseHybridLexicalFusion = true;

        public static bool UseSiblingExpansion = true;

        public static bool EnrichCategoryEmbeddingText = false;

        public static bool EscalateUnresolvedVariantsTo27B = true;

        public static bool UseCategoryDecisionMemory = true;

        public static int AttributeValueCandidateMax = 400;

        public static bool AskEachAttributeIndividually = true;

        public static bool UseWebResearchForMissingAttributes = true;

        /// <summary>
        /// These two counts appear in Describe only while UseSiblingExpansion is true.
        /// </summary>
        public static int SiblingExpansionSeedCount = 3;
        public static int SiblingExpansionMaxAdded = 12;

        public static int LexicalChannelDepth = 50;

        /// <summary>
        /// Appears in Describe together with LexicalChannelDepth, only while UseHybridLexicalFusion
        /// is true.
        /// </summary>
        public static int RrfK = 60;

        /// <summary>Açılış günlüğü özeti (hangi modlar açık/kapalı).</summary>
        public static string Describe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each flag prints as "acik" when true and "kapali" when false, so with the defaults
            // the output starts "damitma=acik | hibrit=acik".
            sb.Append("damitma=").Append(DistillProductEmbeddingText ? "acik" : "kapali");
            sb.Append(" | hibrit=").Append(UseHybridLexicalFusion ? "acik" : "kapali");
            sb.Append(" | kardes=").Append(UseSiblingExpansion ? "acik" : "kapali");
            sb.Append(" | kategori_zenginlestirme=").Append(EnrichCategoryEmbeddingText ? "acik" : "kapali");
            sb.Append(" | varyant_27b=").Append(EscalateUnresolvedVariantsTo27B ? "acik" : "kapali");
            sb.Append(" | kategori_hafiza=").Append(UseCategoryDecisionMemory ? "acik" : "kapali");
            if (UseSiblingExpansion)
            {
                // Invariant culture keeps the logged numbers independent of the machine's locale.
                sb.Append(" | kardes_cekirdek=").Append(
                    SiblingExpansionSeedCount.ToString(CultureInfo.InvariantCulture));
                sb.Append(" | kardes_max=").Append(
                    SiblingExpansionMaxAdded.ToString(CultureInfo.InvariantCulture));
            }
            if (UseHybridLexicalFusion)
            {
                sb.Append(" | rrf_k=").Append(RrfK.ToString(CultureInfo.InvariantCulture));
                sb.Append(" | sozcuksel_derinlik=").Append(
                    LexicalChannelDepth.ToString(CultureInfo.InvariantCulture));
            }
            // With the defaults the output ends "kardes_cekirdek=3 | kardes_max=12 | rrf_k=60 |
            // sozcuksel_derinlik=50"; the attribute-related fields are never included.
            return sb.ToString();
        }
    }
}
