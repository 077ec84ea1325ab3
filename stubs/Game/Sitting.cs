// Stand-in for the game: chairs the player sits on (using one attaches the player to its seat) and standing up.
using UnityEngine;

public partial class Chair : MonoBehaviour, Interactable
{
    public Transform m_attachPoint;

    // The use key on a chair seats the player on it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || player.IsAttached()) return false;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform);
        return true;
    }
}

public partial class Player
{
    Transform m_attachPoint;

    // Sits at the point until the player moves.
    public void AttachStart(Transform attachPoint)
    {
        m_attachPoint = attachPoint;
        m_attached = true;
        m_sitting = true;
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        m_attachPoint = null;
        m_attached = false;
        m_sitting = false;
    }
}

public static partial class World
{
    // A chair (comfort 1, chair group) whose seat is 0.5 m up; the player sits on it with the use key.
    public static Chair AddChair(Vector3 pos, float yaw = 0f)
    {
        Piece piece = AddPiece("chair", "$piece_chair", pos, new Vector3(0.6f, 1f, 0.6f), yaw);
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Chair;
        GameObject seat = new GameObject("attachpoint");
        seat.transform.SetParent(piece.transform, false);
        seat.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        Chair chair = piece.gameObject.AddComponent<Chair>();
        chair.m_attachPoint = seat.transform;
        return chair;
    }
}
