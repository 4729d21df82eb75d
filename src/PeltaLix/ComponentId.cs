/*
 * Numbered component identifiers run from First, valued one, through Last, valued sixteen.
 */
namespace PeltaLix
{
	internal enum ComponentId
	{
		First = 1,
		DirectX,
		DirectDraw,
		DirectShow,
		Memory,
		CPU,
		Motherboard,
		Windows,
		Monitor,
		PowerSupply,
		StorageDevice,
		cpuid,
		nvapi,
		adl,
		wmi,
		Last
	};
}
