/*
 * Fixed list of selectable manufacturing systems, each pairing a display name with a system id.
 */
namespace EveDealer.App.ViewModels;

/// <summary>制造星系的下拉选项（常用贸易星系）。</summary>
public sealed record SystemOption(string Name, int SystemId)
{
	/// <summary>
	/// Lets lists that display the record directly show its name.
	/// </summary>
	public override string ToString() => Name;

	public static IReadOnlyList<SystemOption> All { get; } =
	[
		new("吉他 Jita", 30000142),
		new("安帕纳 Amarr", 30002187),
		new("多迪谢 Dodixie", 30002659),
		new("伦斯 Rens", 30002510),
		new("赫克 Hek", 30002053),
	];
}
