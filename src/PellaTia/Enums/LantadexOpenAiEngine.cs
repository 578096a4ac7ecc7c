/*
 * Selectable OpenAI engine families: Davinci, GPT and DALL-E.
 */
namespace PellaTia
{
    public enum LantadexOpenAiEngine
    {
        Davinci,
        GPT,
        DALLE
    }
}
