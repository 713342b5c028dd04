/*
 * Carries an input command, its closest match, and confidence values for the match and for
 * question detection.
 */
namespace LLMTypes
{
    public class ClosestCommandMatchResult
    {
        public string inputCommand { get; set; }
        public string closestMatch { get; set; }
        public float confidence { get; set; }

        public float isAQuestionConfidence { get; set; }
        
    }
}
