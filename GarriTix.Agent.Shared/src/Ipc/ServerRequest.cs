namespace GarriTix.Agent.Shared.Ipc
{
	//
	// Servers classes mappées en JSON
	//

	public abstract record ServerRequest(string Kind);
}
