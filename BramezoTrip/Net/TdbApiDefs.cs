// ECCL Parameter Defintions
namespace Bramezo.Trip.Net
{
	/// <summary>
	/// Language codes: LANG_DEFAULT is 0, and the named languages take the values 9 through 15.
	/// </summary>
	enum ECCLLanguage : int
	{
		LANG_DEFAULT = 0,
		LANG_ENGLISH = 9,
		LANG_SWEDISH = 10,
		LANG_CHINESE = 11,
		LANG_GERMAN = 12,
		LANG_FRENCH = 13,
		LANG_FINNISH = 14,
		LANG_NORWEGIAN = 15
	}

	/// <summary>
	/// Session-info selectors; the numbering skips 3 and 4.
	/// </summary>
	enum ESessionInfoType : int
	{
		SESSIONINFO_RUNTIME = 1,
		SESSIONINFO_DATEFORM = 2,
		SESSIONINFO_OPENBASES = 5,
		SESSIONINFO_CURRENTBASE = 6,
		SESSIONINFO_CLUSTER = 7
	}
}
