// Stand-in for the game's Interactable: what the player's use press reaches.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
