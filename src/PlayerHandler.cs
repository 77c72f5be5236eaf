/*
 * Drives a pooled player figure from its PlayerModel. start picks the ghost or player skin,
 * matches the model's rotation and restores inactive, ghost or won states. Update copies position,
 * rotation and movement into the animator each frame. It blinks the skin while the player is
 * inactive, repeats ghost voices, and freezes the player for the win animation once won() sets
 * wonTimestamp. destroy plays particles for a player or ghost death and sets destroyDuration.
 * release resets the children and frees the baked ghost mesh so a reused instance starts clean.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/* Responsible for the Player Navigation and interactions, player destroy/damage Handling, Skin and post DeathAnimations...*/

public class PlayerHandler : GameObjectHandler
{
    public AudioClip playerDieVoiceOrigin;
    public AudioClip playerFallVoiceOrigin;
    public AudioClip playerComeToLifeVoiceOrigin;
    public AudioClip playerWinVoiceOrigin;
    public List<AudioClip> playerGruntVoiceOrigins;
    public AudioClip ghostSpawnVoiceOrigin;
    public AudioClip ghostDieVoiceOrigin;
    public List<AudioClip> ghostFloatVoiceOrigins;
    private Transform skin;
    private Material skinMaterial;
    /// <summary>
    /// The ghost's baked pose that the death particles emit from; destroyed on release.
    /// </summary>
    private Mesh ghostDieMesh;

    private Animator animator;
    /// <summary>
    /// These three times use float.MaxValue to mean not set, so comparisons against the current
    /// time stay false.
    /// </summary>
    private float wonTimestamp;
    private float voiceTimestamp;
    private float backToLifeTimestamp;
    private static float ghostFloatVoiceEmitPeriod = 4.0f;
    private bool isInactive;
    private bool isTransparent;
    private bool hasWon;


    /* Handles the visual part when a Player is Turned into a Ghost */
    public void turnedGhost()
    {
        assignSkin();
        setIsInactive(true);

        playVoiceSound(ghostSpawnVoiceOrigin);
    }


    /* Handles the visual part when a Player comes back to life from a Ghost */
    public void cameToLife()
    {
        assignSkin();
        // Like turning ghost, coming back to life starts inactive, which makes Update blink the
        // skin.
        setIsInactive(true);

        playVoiceSound(playerComeToLifeVoiceOrigin);
    }


    public void won()
    {
        // Only the time is stored; Update stops running and plays the win animation and voice
        // after ACTIVE_PLAYER_CHANGE_DELAY_SECONDS.
        wonTimestamp = Utils.getTimestamp();
    }


    /*  Activates the Player and changes it's Inactive State to False */
    public override void activate()
    {
        setIsInactive(false);
    }


    /* Handles the Physical damage on the Player */
    public override void damage()
    {
        setIsInactive(true);

        // The int overload of Random.Range excludes 2, so only the first two grunt clips can play.
        int index = UnityEngine.Random.Range(0, 2);
        AudioClip sound = playerGruntVoiceOrigins[index];
        playVoiceSound(sound);
    }


    /* Disposes of any player Remains in the Game environment */
    public override void release()
    {
        skin = null;
        skinMaterial = null;
        animator = null;

        if (ghostDieMesh != null)
        {
            Destroy(ghostDieMesh);
            ghostDieMesh = null;
        }

        transform.GetChild(0).gameObject.SetActive(true); //RoundedCylinder
        transform.GetChild(0).GetChild(0).gameObject.SetActive(false); //Ghost skin
        transform.GetChild(0).GetChild(1).gameObject.SetActive(false); //Player skin
        transform.GetChild(1).gameObject.SetActive(false); //Playerdie particles
        transform.GetChild(2).gameObject.SetActive(false); //Ghostdie particles
        transform.GetChild(3).gameObject.SetActive(false); //Ghostdie inner particles

        base.release();
    }


    /*  Plays sound when the Player is in action.
        Audio clip is selected based on action*/
    public void playVoiceSound(AudioClip sound)
    {
        AudioSource audioSource = GetComponent<AudioSource>();
        // Stopping first makes a new clip cut off any voice that is still playing.
        audioSource.Stop();
        audioSource.clip = sound;
        audioSource.Play();
    }


    protected override void start()
    {
        fallDuration = 50.0f;
        // A reused instance must reset these, or a previous room's win or blink state would carry
        // over.
        wonTimestamp = voiceTimestamp = backToLifeTimestamp = float.MaxValue;
        isInactive = isTransparent = hasWon = false;

        PlayerModel playerModel = (PlayerModel)model;

        Vector3 localEulerAngles = transform.rotation.eulerAngles;
        localEulerAngles.y = playerModel.rotation;
        transform.rotation = Quaternion.Euler(localEulerAngles);

        if (playerModel.inactive)
        {
            if (playerModel.ghost)
            {
                turnedGhost();
            }
            else
            {
                cameToLife();
            }
        }
        else
        {
            assignSkin();

            // The skin's animator is fetched in assignSkin, so it must run before this.
            animator.SetInteger("directState", 1);
        }

        if (roomStateModel.winnerPlayerId == playerModel.id)
        {
            // Backdating by the delay makes the first Update pass the hasWon check at once, so a
            // player who already won plays the win animation on spawn.
            wonTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
        }
    }


    protected override void fall()
    {
        animator.SetTrigger("falls");
        changeSkinMaterialAlpha(false);

        playVoiceSound(playerFallVoiceOrigin);
    }


    protected override void destroy()
    {
        /* Handles the visual part of the player destruction*/
        transform.GetChild(0).gameObject.SetActive(false); //RoundedCylinder

        if (((PlayerModel)model).ghost)
        {
            Transform outerDiePSTransform = transform.GetChild(2);
            Transform innerDiePSTransform = transform.GetChild(3);
            // destroyDuration is the longest of both particle systems and the voice, so the
            // effects can finish.
            destroyDuration = Mathf.Max(new float[]{
                outerDiePSTransform.GetComponent<ParticleSystem>().main.duration,
                innerDiePSTransform.GetComponent<ParticleSystem>().main.duration,
                ghostDieVoiceOrigin.length,
            });

            ParticleSystem outerDiePS = outerDiePSTransform.GetComponent<ParticleSystem>();
            ParticleSystem innerDiePS = innerDiePSTransform.GetComponent<ParticleSystem>();

            // The ghost's current pose becomes the emission shape for both particle systems; the
            // mesh is kept in a field so release can destroy it.
            Mesh mesh = ghostDieMesh = new Mesh();
            skin.GetChild(0).GetComponent<SkinnedMeshRenderer>().BakeMesh(mesh);

            outerDiePS.Stop();

            ParticleSystem.ShapeModule outerDiePSShapeModule = outerDiePS.shape;
            outerDiePSShapeModule.mesh = mesh;
            outerDiePS.Play();

            innerDiePS.Stop();

            ParticleSystem.ShapeModule innerDiePSShapeModule = innerDiePS.shape;
            innerDiePSShapeModule.mesh = mesh;
            innerDiePS.Play();

            outerDiePSTransform.gameObject.SetActive(true);

            // Resets the inner particles to world rotation instead of inheriting the player's
            // facing.
            innerDiePSTransform.rotation = Quaternion.identity;
            innerDiePSTransform.gameObject.SetActive(true);

            playVoiceSound(ghostDieVoiceOrigin);
        }
        else
        {
            Transform diePSTransform = transform.GetChild(1);
            destroyDuration = Mathf.Max(
                diePSTransform.GetChild(0).GetComponent<ParticleSystem>().main.duration,
                playerDieVoiceOrigin.length
            );

            diePSTransform.gameObject.SetActive(true);

            playVoiceSound(playerDieVoiceOrigin);
        }
    }


    protected override void pick()
    {
        throw new System.Exception("player cannot be picked");
    }


    protected override void Update()
    {
        base.Update();

        PlayerModel playerModel = (PlayerModel)model;
        if (playerModel != null && !playerModel.destroyed)
        {
            float timestamp = Utils.getTimestamp();
            // Once the win time is reached the player stops running at full opacity and no longer
            // follows model position.
            if (wonTimestamp <= timestamp)
            {
                changeSkinMaterialAlpha(false);

                animator.SetBool("running", false);

                if (!hasWon && timestamp - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= wonTimestamp)
                {
                    animator.SetTrigger("wins");
                    playVoiceSound(playerWinVoiceOrigin);

                    hasWon = true;
                }
            }
            else
            {
                animator.SetFloat("speed", playerModel.speedMultiplier);
                animator.SetBool("running", playerModel.direction != Constants.Direction.NONE);

                if (isInactive)
                {
                    // Hundredths of a second since becoming inactive, divided into tenths; even
                    // tenths are transparent. Example: 0.25 s → 25 → 2 → transparent, and 0.35 s →
                    // 3 → opaque, so the skin toggles every 0.1 s.
                    int backToLifeTimestampMultiplied = (int)((timestamp - backToLifeTimestamp) * 100.0f);
                    int blinkIndex = backToLifeTimestampMultiplied / 10;
                    isTransparent = blinkIndex % 2 == 0;
                    changeSkinMaterialAlpha(isTransparent);
                }
                else if (playerModel.ghost)
                {
                    // The first ghost frame starts the timer, so the first float voice comes four
                    // seconds later and then every four seconds until the room ends.
                    if (voiceTimestamp == float.MaxValue)
                    {
                        voiceTimestamp = timestamp;
                    }

                    if (!roomStateModel.ended && timestamp - ghostFloatVoiceEmitPeriod >= voiceTimestamp)
                    {
                        playGhostFloatVoice();
                    }
                }

                Vector3 worldPosition = transform.position;
                // The model's 2D x and y map to world x and z, with the figure kept on the floor.
                worldPosition.x = playerModel.x;
                worldPosition.y = 0.0f;
                worldPosition.z = playerModel.y;
                transform.position = worldPosition;

                Vector3 localEulerAngles = transform.rotation.eulerAngles;
                localEulerAngles.y = playerModel.rotation;
                transform.rotation = Quaternion.Euler(localEulerAngles);
            }
        }
    }


    private void assignSkin()
    {
        PlayerModel playerModel = (PlayerModel)model;

        Transform allSkins = transform.GetChild(0);

        shakeTarget = allSkins;

        // Under child 0, child 0 is the ghost skin and child 1 the player skin; the unused one is
        // hidden.
        allSkins.GetChild(playerModel.ghost ? 1 : 0).gameObject.SetActive(false);
        skin = allSkins.GetChild(playerModel.ghost ? 0 : 1);
        skin.gameObject.SetActive(true);
        skin.localScale = Vector3.one;
        skin.localPosition = Vector3.zero;
        skin.localRotation = Quaternion.Euler(Vector3.zero);

        skinMaterial = skin.GetChild(0).GetComponent<SkinnedMeshRenderer>().material;
        changeSkinMaterialAlpha(false);
        if (!playerModel.ghost)
        {
            // Picks a cell of a 4×2 texture atlas by roomUserId; e.g. id 5 gives offset (0.25,
            // 0.5). Ghosts keep their own texture.
            float unitX = (playerModel.roomUserId % 4) * 0.25f;
            float unitY = (playerModel.roomUserId / 4) * 0.5f;
            skinMaterial.mainTextureOffset = new Vector2(unitX, unitY);
        }

        animator = skin.GetComponent<Animator>();
    }


    private void setIsInactive(bool isInactive)
    {
        this.isInactive = isInactive;
        changeSkinMaterialAlpha(isInactive);
        // Going inactive stamps the blink start time; becoming active clears it to float.MaxValue.
        backToLifeTimestamp = isInactive ? Utils.getTimestamp() : float.MaxValue;
        isTransparent = isInactive;
    }


    private void changeSkinMaterialAlpha(bool transparent)
    {
        Color color = skinMaterial.color;
        color.a = transparent ? 0.4f : 1.0f;
        skinMaterial.color = color;
    }


    private void playGhostFloatVoice()
    {
        // As with grunts, only the first two ghost float clips are used.
        int index = UnityEngine.Random.Range(0, 2);
        AudioClip sound = ghostFloatVoiceOrigins[index];
        playVoiceSound(sound);

        voiceTimestamp = Utils.getTimestamp();
    }
}
