// Stand-in for EasyStorage's Language (languages of its prompts).
namespace EasyStorage
{
    public enum Language
    {
        English
    }
}
