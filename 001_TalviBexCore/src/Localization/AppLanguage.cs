/*
 * Languages the application can be set to: Russian or English.
 */
namespace TalviBex.Core.Localization;

public enum AppLanguage
{
    Russian,
    English
}
