namespace Assets.Code.Energy {
	/// <summary>
	/// Role of a machine in an energy network.
	/// </summary>
	public enum EnergyMachineType {
		Producer,
		Consumer,
		Storage,
		Tower
	}
}
