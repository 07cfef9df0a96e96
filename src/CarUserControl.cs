/*
 * Drives a farm vehicle either from player input or from an assistant autopilot that follows
 * waypoints produced by an AssistantAiNavigator across a field. FixedUpdate reads the
 * cross-platform axes or the on-screen speed slider. ControlFromInput turns them into gas and
 * brake, which reach the VehicleController directly or through a Command and ClientRpc pair.
 * StartAIControl takes the first FieldTool found when scanning the connected hierarchy from its
 * end, builds the navigator and starts two coroutines. CheckCollisions raycasts ahead and behind
 * every 0.2 s and negotiates right of way with other assistants on the same field. AIControl
 * steers towards the current waypoint and calls GetAiVectors when it is reached; the collision
 * flags and pose fields are shared between both, and StopAIControl tears everything down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EVP;
using GameCache;
using UnityEngine;
using UnityEngine.Networking;
using UnityStandardAssets.CrossPlatformInput;

/// <summary>
/// Represents a vehicle controlled by a player, also possible being controlled by AI
/// </summary>

[RequireComponent(typeof (Vehicle))]
[RequireComponent(typeof(VehicleController))]
public class CarUserControl : NetworkBehaviour
{
    /// <summary>
    /// Returns the Rigidbody cached in Awake, so it reads null until Awake has run.
    /// </summary>
    public Rigidbody Rigidbody
    {
        get { return mRigidbody; }
    }

    private VehicleController m_Car; // the car controller we want to use
    /// <summary>
    /// Replicated flag; only a vehicle that is current, owned by this client and active reads local
    /// input, while a non-current vehicle without the assistant is fed zero input every physics
    /// step.
    /// </summary>
    [SyncVar] public bool isCurrent;
    /// <summary>
    /// Passed unchanged to the AssistantAiNavigator built in StartAIControl.
    /// </summary>
    public float revertMargin = 4.5f; //meters
    /// <summary>
    /// CheckCollisions blends between this and mMaxRaycastDistance by speed, so forward rays reach
    /// 2.5 m at rest and approach 8.5 m as speed grows; rear rays use three quarters of both
    /// values.
    /// </summary>
    private float mMinRaycastDistance = 2.5f; //meters
    private float mMaxRaycastDistance = 8.5f;
    public Transform rayCastOriginForward;
    public Transform rayCastOriginBackward;
    public LayerMask raycastLayerMask;
    public Collider fallbackFieldDetector;
    /// <summary>
    /// Current target in ground-plane (x, z) coordinates; AIControl treats a zero vector as the end
    /// of the route and stops the assistant.
    /// </summary>
    private Vector2 mAiWaypoint = Vector2.zero;
    /// <summary>
    /// Heading the vehicle should have on arrival at mAiWaypoint; compared with the vehicle's
    /// forward to decide repositioning and orientation correction.
    /// </summary>
    private Vector2 mAiTargetOrientation = Vector2.zero;
    private AssistantAiNavigator mAiNavigator;
    /// <summary>
    /// Replicated assistant flag; it gates collision handling, input override in FixedUpdate and
    /// the assistant model's visibility.
    /// </summary>
    [SyncVar] private bool mIsAiControlled;
    /// <summary>
    /// Widest angles, in degrees, off straight ahead and straight behind at which AIControl still
    /// drives towards the waypoint; both shrink as speed approaches maxSpeedForward.
    /// </summary>
    private float mMaxFrontAngle = 120.0f;
    private float mMaxBackAngle = 60.0f;
    /// <summary>
    /// Sharpness of the steering curve 1 - exp(-factor * angle / frontAngle): with 7, an angle of
    /// one seventh of frontAngle already gives about 0.63 of full lock.
    /// </summary>
    private float mSteeringFactor = 7.0f;
    /// <summary>
    /// Range of the distance at which the waypoint counts as close; the lower end applies when
    /// aligned with the target heading, the upper when perpendicular and slow.
    /// </summary>
    private float mNormalPrecisionMin = 1.2f;
    private float mNormalPrecisionMax = 5.0f;
    /// <summary>
    /// Distance used while repositioning, raised in AIControl to at least normalPrecision + 1 so
    /// the far-waypoint branch does not take over while the vehicle turns on the spot.
    /// </summary>
    private float mRepositionPrecision = 5.0f;
    /// <summary>
    /// Half-sizes of the acceptance box around the waypoint in the vehicle's frame: lateral offset
    /// below 0.85 m and longitudinal offset below 1.5 m before any relaxation.
    /// </summary>
    private float mFinalPrecisionPerpendicular = 0.85f;
    private float mFinalPrecisionParallel = 1.5f;
    private float mMinSteeringSpeed = 0.5f;
    /// <summary>
    /// Heading error allowed near the waypoint before repositioning starts; StartAIControl lowers
    /// it to the harvester value when the chosen tool has a ToolHarvester.
    /// </summary>
    private float mAngleTolerance = 16.0f; //degrees
    private float mHarvesterAngleTolerance = 13.0f; //degrees
    /// <summary>
    /// When reverting, a heading error above this and a waypoint within 18 m make the correction
    /// manoeuvre also fix orientation.
    /// </summary>
    private float mCorrectionAngleTolerance = 60.0f; // degrees
    /// <summary>
    /// Hysteresis for the correction manoeuvre: it starts when the waypoint lies within 45 degrees
    /// of straight sideways and ends only once that angle exceeds 65.
    /// </summary>
    private float mPerpToleranceIn = 45.0f; //degrees
    private float mPerpToleranceOut = 65.0f; //degrees
    private Rigidbody mRigidbody;

    private FieldTool mCurrentTool;
    /// <summary>
    /// Obstacle flags written by CheckCollisions and by the right-of-way negotiation; AIControl
    /// refuses to drive in a flagged direction.
    /// </summary>
    private bool mFrontCollisionDetected;
    private bool mBackCollisionDetected;
    public Transform helperTrans;
    public Transform pivotTrans;
    /// <summary>
    /// Falls back to this transform in Awake; jointed vehicles switch it between jointSteerFront
    /// and jointSteerBack according to the direction they are driving.
    /// </summary>
    public Transform referenceTransform; //Wheel base reference
    private Vehicle mVehicle;
    public GameObject assistantModel;

    /// <summary>
    /// Marks an articulated vehicle; when set, steering geometry is measured from the joint
    /// sections and VehicleJoint speeds are changed while the assistant drives.
    /// </summary>
    public bool hasJoint;
    public Transform jointSteerFront;
    public Transform jointSteerBack;

    /// <summary>
    /// Repositioning state: whether it is active, whether its direction was chosen, and whether
    /// that direction is forward; cleared whenever the waypoint is far or reached.
    /// </summary>
    private bool mIsRepositioning;
    private bool mIsRepositionInit;
    private bool mRepositionForward;

    /// <summary>
    /// Correction-manoeuvre state; the direction is chosen once per manoeuvre when
    /// mIsCorrectionInit is false.
    /// </summary>
    private bool mIsCorrectionInit;
    private bool mIsCorrectingOrientation;
    private bool mIsCorrecting;
    private bool mIsCorrectingForward;
    /// <summary>
    /// Fraction of top speed used while the assistant drives between rows; recomputed in
    /// StartAIControl and also written to topSpeedReduction by GetAiVectors.
    /// </summary>
    private float mAiThrottleFactor = 0.2f;

    /// <summary>
    /// Smoothed steering value shared between AIControl and GoBackwardsTrailer and reported by
    /// GetSteeringValue.
    /// </summary>
    private float mSteer;

    /// <summary>
    /// Kinematic movement in simplified physics advances by 5.5 times mAiTimeDelta per step, which
    /// is 0.055 m per AIControl step.
    /// </summary>
    private float mSimplifiedSpeed = 5.5f; //maximum 5.5m/s
    private float mSimplifiedMaxRotationSpeed = 40.0f; //goes from 0 to N degrees per second -> smooth start
    /// <summary>
    /// Largest change of steering per step: 8 times the step length, so with mAiTimeDelta 0.08 per
    /// AIControl step and full lock is reached from centre in about 13 steps.
    /// </summary>
    private float mSteerChangeSpeed = 8.0f;
    /// <summary>
    /// Stuck detection: the position is stored when speed drops below mMinSpeed, and this timer
    /// grows while the vehicle stays within mMinMotion of it.
    /// </summary>
    private float mStandingTimer;
    private bool mIsClinchDetectionInit;
    /// <summary>
    /// Used both as the wait between AIControl steps and as the amount added to timers and steering
    /// per step, so each step counts as 0.01 s however long the wait really took.
    /// </summary>
    private float mAiTimeDelta = 0.01f;
    private bool mIsClinchDetected;
    private float mMaxStandingTime = 2.5f;
    private float mMinSpeed = 1f;
    private float mMinMotion = 0.6f;
    /// <summary>
    /// Consecutive stuck detections; exceeding the threshold, or twice it while waiting for another
    /// assistant, stops the assistant with an AI_STUCK notification.
    /// </summary>
    private int mClinchResolutionAttempts;
    private int mClinchResolutionAttemptThreshold = 3;
    /// <summary>
    /// When set, the next GetAiVectors call switches to the return waypoint and orientation; the
    /// call after that restores the saved original waypoint before the navigator is asked again.
    /// </summary>
    private bool mTempWaypointInitialized;
    private bool mReturningToPosition;
    private bool mClinchResolutionForward;
    private Vector2 mReturnWaypoint;
    private Vector2 mReturnOrientation;
    private Vector2 mOriginalWaypoint;
    private Vector2 mOriginalOrientation;
    private Vector2 mStopPos;

    /// <summary>
    /// Set while touching another vehicle or a fake wheel collider; blocks driving in either
    /// direction until OnCollisionExit clears it.
    /// </summary>
    private bool mIsInCollision;

    /// <summary>
    /// Snapshot of each tool connection's dynamic anchor taken in StartAIControl, restored whenever
    /// the vehicle is moved directly by its transform.
    /// </summary>
    private Vector3[] mToolConnectorPositions;
    private Vector3[] mToolConnectorEulers;

    private Field mCurrentField;
    /// <summary>
    /// Input scheme from GameSettings: 0 reads the speed slider and brakes when nothing is held, 1
    /// smooths the steering axis, and with 2 steering alone does not stop the assistant.
    /// </summary>
    private int steeringType;
    private bool playerInFPS;
    /// <summary>
    /// Allows only one MediumObjects reaction per waypoint; cleared when GetAiVectors fetches a new
    /// waypoint from the navigator.
    /// </summary>
    private bool mPositionSkippedOnCollision;

    /// <summary>
    /// Once the waypoint is closer than 0.15 m and heading error below 4 degrees, AIControl
    /// switches to simplified physics and finishes the approach kinematically.
    /// </summary>
    private float mBypassPhysicsDistance = 0.15f;
    private float mBypassPhysicsAngle = 4f;
    private bool mIsBypassingPhysics;

    /// <summary>
    /// Only assistants within 16 m are considered in right-of-way checks, and crossing points must
    /// lie within 24 m.
    /// </summary>
    private float mAssistantSearchDistance = 16f;
    /// <summary>
    /// Steering value eased towards the axis in FixedUpdate for steering type 1.
    /// </summary>
    [HideInInspector]
    public float mArrowSteer;
    /// <summary>
    /// Joint speeds saved before StartAIControl overrides them; StopAIControl restores them, or
    /// uses 25 and 1.2 when nothing was saved.
    /// </summary>
    private float mInitialJointRotationSpeed;
    private float mInitialJointSteeringSpeed;

    /// <summary>
    /// Caches components, reads the steering scheme and sets the assistant model from the
    /// replicated flag before any input is processed.
    /// </summary>
    private void Awake()
    {
        // get the car controller
        m_Car = GetComponent<VehicleController>();
        mRigidbody = GetComponent<Rigidbody>();

        if (referenceTransform == null)
        {
            referenceTransform = transform;
        }

        mVehicle = GetComponent<Vehicle>();
        steeringType = GameSettings.GetInstance().GetSteeringType();
        SetAssistantModelVisibility(mIsAiControlled);
    }

    /// <summary>
    /// Subscriptions are mirrored in OnDisable so a disabled vehicle gets no settings or
    /// player-loaded callbacks.
    /// </summary>
    private void OnEnable()
    {
        GameSettings.OnGameSettingsChanged += GameSettingsChanged;
        EventsManager.OnPlayerLoaded += SpawnAssistantsModels;
    }

    private void OnDisable()
    {
        GameSettings.OnGameSettingsChanged -= GameSettingsChanged;
        EventsManager.OnPlayerLoaded -= SpawnAssistantsModels;
    }

    /// <summary>
    /// Keeps steeringType in sync with the settings so FixedUpdate and ControlFromInput switch
    /// schemes immediately.
    /// </summary>
    private void GameSettingsChanged()
    {
        steeringType = GameSettings.GetInstance().GetSteeringType();
    }

    /// <summary>
    /// Only reacts while the assistant drives; vehicle contacts block movement, while a
    /// MediumObjects contact changes the waypoint once.
    /// </summary>
    void OnCollisionEnter(Collision col)
    {
        if (mIsAiControlled)
        {
            int layer = col.collider.gameObject.layer;
            if (layer == LayerMask.NameToLayer ("Vehicle") || layer == LayerMask.NameToLayer ("FakeWheelCol"))
            {
                mIsInCollision = true;
            
            }
            else if (layer == LayerMask.NameToLayer ("MediumObjects"))
            {
                // When reverting, the current waypoint is abandoned for the next one; otherwise
                // the waypoint is pushed along the working direction.
                if (!mPositionSkippedOnCollision)
                {
                    if (mAiNavigator.IsReverting)
                    {
                        GetAiVectors();
                        mPositionSkippedOnCollision = true;
                    }
                    else
                    {
                        // Example: working direction (0, 1) moves waypoint (10, 20) to (10, 22).
                        mAiWaypoint += 2f * mAiNavigator.WorkingDirection;
                        mPositionSkippedOnCollision = true;
                    }
                }

            }
        }
    }

    /// <summary>
    /// Clears the contact flag only for the same layers that set it in OnCollisionEnter.
    /// </summary>
    void OnCollisionExit(Collision col)
    {
        if (mIsAiControlled)
        {
            int layer = col.collider.gameObject.layer;
            if (layer == LayerMask.NameToLayer ("Vehicle") || layer == LayerMask.NameToLayer ("FakeWheelCol"))
            {
                mIsInCollision = false;
            }
        }
    }

    private void FixedUpdate()
    {
        // Vehicles failing this test get no local input; only the non-current ones without an
        // assistant are zeroed in the else branch.
        if (isCurrent && mVehicle.hasAuthority && mVehicle.isActive)
        { 
            // Steering may be negative, while the handbrake is limited to 0..1.
            float localSteer = Mathf.Clamp(CrossPlatformInputManager.GetAxis("Horizontal"), -1, 1);
            float localHandbrake = Mathf.Clamp(CrossPlatformInputManager.GetAxis("Jump"), 0, 1);
            float vertical = 0;
            float brake = 0;

            // Slider scheme: above the middle gives full throttle, below gives full brake, and
            // exactly at the middle gives neither.
            if (steeringType == 0)
            {
                if (UIControl.GetInstance() != null)
                {
                    vertical = UIControl.GetInstance().speedSlider.currentRealValue - UIControl.GetInstance().speedSlider.middle > 0 ? 1 : 0;
                    brake = UIControl.GetInstance().speedSlider.currentRealValue - UIControl.GetInstance().speedSlider.middle < 0 ? 1 : 0;
                }
            }
            else
            {
                // One axis is split into throttle and brake; for example -0.6 gives vertical 0 and
                // brake 0.6.
                vertical = Mathf.Clamp01(CrossPlatformInputManager.GetAxis("Vertical"));
                brake = Mathf.Clamp01(-CrossPlatformInputManager.GetAxis("Vertical"));
            }

            if (!mIsAiControlled)
            {
                if (steeringType == 1)
                {
                    // With a 0.02 s physics step the steer moves at most about 0.104 per step, so
                    // it needs about ten steps from centre to full lock.
                    mArrowSteer = Mathf.MoveTowards(mArrowSteer, localSteer, mSteerChangeSpeed * Time.fixedDeltaTime * 0.65f);
                    ControlFromInput(mArrowSteer, localHandbrake, vertical, brake);
                }
                else
                {
                    ControlFromInput(localSteer, localHandbrake, vertical, brake);
                }
            }
            else
            {
                //Control if player press a key while AI is active

                if (localSteer != 0 || localHandbrake != 0 || vertical != 0 || brake != 0)
                {
                    // Any input overrides the assistant, except that with steering type 2 only
                    // throttle or brake input stops it.
                    if(steeringType != 2)
                        mVehicle.CallCmdStopAI();
                    else if (vertical != 0 || brake != 0)
                        mVehicle.CallCmdStopAI();
                }
            }
        }
        else
        {
            // Zero input makes ControlFromInput brake a moving car under steering type 0 and leave
            // it coasting under other types.
            if (!mIsAiControlled && !isCurrent)
            {
                ControlFromInput(0f, 0f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Maps four 0..1 inputs to throttle and brake from the car's signed speed, then routes them
    /// through a Command when this object has authority or applies them locally otherwise.
    /// </summary>
    private void ControlFromInput(float steer, float handbrake, float forward, float reverse)
    {
        float gas = 0.0f;
        float actBrake = 0.0f;

        // Speeds and inputs within 0.1 of zero count as standing still and not pressed.
        float minimumSpeed = 0.1f;
        float inputThreshold = 0.1f;

        //IF THERE'S HOLD KEY FOR THROTTLE OR REVERSE
        if (forward > inputThreshold || reverse > inputThreshold) 
        {
            //WHEN GOING FORWARD
            if (m_Car.speed > minimumSpeed) 
            {
                // Rolling forward above 0.1: throttle and brake are passed through, so reverse
                // input brakes; for example speed 3 with reverse 1 gives gas 0 and brake 1.
                gas = forward;
                actBrake = reverse;
            }
            
            //WHEN GOING BACKWARD
            else if (reverse > inputThreshold){
                // Not rolling forward and reverse held: negative throttle drives backwards.
                gas = -1;
                actBrake = 0;
            }

            //WHEN NOT MOVING AND THROTTLE IS PRESSED
            else if (forward > inputThreshold){
                // Forward held while rolling backwards faster than 0.1 brakes first; throttle is
                // applied only once nearly stopped.
                if(m_Car.speed < -minimumSpeed){
                    gas = 0;
                    actBrake = 1;
                }else{
                    gas = 1;
                    actBrake = 0;
                }
            }

        }
        //NO KEY HOLD
        else
        {
            // With no input, scheme 0 brakes until the speed is within 0.1 of zero; other schemes
            // leave gas and brake at 0 so the car coasts.
            if (steeringType == 0)
            {
                //NOT FULL STOP
                if (m_Car.speed > minimumSpeed)
                {
                    gas = 0;
                    actBrake = 1;
                }
                //GOING BACWARD
                else if (m_Car.speed < -minimumSpeed)
                {
                    gas = 0;
                    actBrake = 1;
                }
                else
                {
                    gas = 0;
                    actBrake = 0;
                }
            }
        }

        // Adds drag whenever throttle is zero, including when braking or reversing is not
        // requested.
        m_Car.cachedRigidbody.drag = (gas == 0) ? 0.5f : 0;

        // The Command reaches the server, which relays to all clients through RpcSetInput; without
        // authority the values go straight to the controller.
        if (hasAuthority)
        {
            CmdSetInput(steer, handbrake, actBrake, gas);
        }
        else
        {
            SetInput(steer, handbrake, actBrake, gas);
        }
    }


    /// <summary>
    /// On multiplayer clients that are not the server, shows or hides the model purely by the AI
    /// flag, ignoring first-person view.
    /// </summary>
    public void SpawnAssistantsModels(Player p)
    {
        if (GameController.getInstance().muliplayerGame && !MgNetworkPlayer.GetInstance().isServer)
        {
            SetAssistantModelVisibility(mIsAiControlled, true);
        }
    }

    /// <summary>
    /// Deactivates and reactivates the fallback detector, waits 0.01 s, then retries with the
    /// vehicle's activeField; if that is still null StartAIControl schedules this again, so it
    /// repeats until a field is found or StopAIControl stops it by name.
    /// </summary>
    IEnumerator NullFieldFallback()
    {
        fallbackFieldDetector.gameObject.SetActive(false);
        fallbackFieldDetector.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.01f);
        StartAIControl(mVehicle.activeField);
        
    }

    /// <summary>
    /// Runs on every client and forwards the assistant state to the local EventsManager.
    /// </summary>
    [ClientRpc]
    void RpcSendAiEvent(bool aiActive)
    {
        EventsManager.GetInstance().SetAi(aiActive);
    }

    //=================== AI-RELATED METHODS =========================

    public void StartAIControl(Field field)
    {
        // A missing field does not fail; it defers to the retry coroutine, which is started by
        // name so StopAIControl can stop it.
        if (field == null)
        {
            StartCoroutine("NullFieldFallback");
            return;
        }
            
        mIsAiControlled = true;

        // Scans from the last child backwards and uses only the first FieldTool found; the break
        // after setup ends the scan.
        List<FarmEquipment> childs = mVehicle.connectedChildren; //Get full hierarchy

        int childCount = childs.Count;
        for (int i = childCount - 1; i > -1; --i)
        {
            FarmEquipment equip = childs [i];
            FieldTool tool = equip.GetComponent<FieldTool> ();

            if (tool != null)
            {
                // Harvesters use the narrower heading tolerance of 13 degrees near waypoints.
                if (tool.GetComponent<ToolHarvester> ()!=null) {
                    mAngleTolerance = mHarvesterAngleTolerance;
                }
                // Zeroes the virtual axes first, since FixedUpdate stops the assistant as soon as
                // any input reads non-zero.
                CrossPlatformInputManager.VirtualAxisReference ("Vertical").Update (0f);
                CrossPlatformInputManager.VirtualAxisReference ("Horizontal").Update (0f);

                // Navigation pivot moved one unit back along the vehicle's forward direction.
                Vector3 pivot = tool.navigationPivot.position - transform.forward;

                if (hasJoint)
                {
                    referenceTransform = jointSteerFront;
                }
                   
                // Splits the offset from pivot to reference point into lateral x and longitudinal
                // y; for example 5 m ahead and 1 m right gives y 5 and x 1, while a trailer always
                // gets x 0.
                Vector2 offset = VectorUtils.xz(referenceTransform.position - pivot);
                float x = tool.isTrailer ? 0 : Vector2.Dot(VectorUtils.xz(referenceTransform.right), offset);
                float y = Vector2.Dot(VectorUtils.xz(referenceTransform.forward), offset);

                mAiNavigator = new AssistantAiNavigator (field, tool, revertMargin, 6.5f, y, x);
                mCurrentTool = tool;
                mCurrentField = field;
                // Registration lets other assistants on this field see this one in
                // CheckCollisions; StopAIControl removes it.
                mCurrentField.aiControllers.Add(this);
                // Fetches the first waypoint and sets tool activation and speed reduction before
                // the coroutines start.
                GetAiVectors();

                // Snapshot of the anchors so later direct transform moves can reset them.
                mToolConnectorPositions = new Vector3[mVehicle.toolConnections.Length];
                mToolConnectorEulers = new Vector3[mVehicle.toolConnections.Length];

                for (int j = 0; j < mToolConnectorPositions.Length; j++)
                {
                    mToolConnectorPositions[j] = mVehicle.toolConnections[j].dynamicAnchor.localPosition;
                    mToolConnectorEulers[j] = mVehicle.toolConnections[j].dynamicAnchor.localEulerAngles;
                }

                if (hasJoint)
                {
                    // Faster joint rotation and steer release while the assistant drives; the old
                    // values are kept for StopAIControl.
                    VehicleJoint joint = GetComponent<VehicleJoint>();
                    mInitialJointRotationSpeed = joint.rotationSpeed;
                    mInitialJointSteeringSpeed = joint.steerReleaseSpeed;
                    joint.rotationSpeed = 70f;
                    joint.steerReleaseSpeed = 2f;
                }

                mVehicle.toolsActivated = false;
                // Example: maxSpeedForward 15 gives 0.35 + 0.4 * 0.5 = 0.55; 30 or more gives
                // 0.35, and 0 gives 0.75.
                mAiThrottleFactor = 0.35f + 0.4f * (1.0f - Mathf.Clamp01(m_Car.maxSpeedForward / 30.0f));

                // Trailers drive at half that fraction, so 0.55 becomes 0.275.
                if(tool.isTrailer)
                    mAiThrottleFactor *= 0.5f;

                mIsCorrecting = false;
                mIsCorrectionInit = false;
                SetAssistantModelVisibility (mIsAiControlled);
                // If starting the coroutines or raising the events throws, StopAIControl rolls
                // back what was set up.
                try
                {
                    StartCoroutine ("AIControl");
                    StartCoroutine ("CheckCollisions");
                    RpcSendAiEvent(true);
                    EventsManager.GetInstance().EnableAi();
                }
                catch (Exception)
                {
                    StopAIControl();
                }
                break;
            }
        }
    }

    public void StopAIControl()
    {
        // Stops by name the coroutines started by name; null checks below let this run even when
        // setup never reached the tool or field.
        StopCoroutine ("AIControl");
        StopCoroutine ("CheckCollisions");
        StopCoroutine("NullFieldFallback");
        mVehicle.NetworkisAIController = false;
        mVehicle.StopCoroutine ("AICoroutine");
        mIsAiControlled = false;



        mAiNavigator = null;

        if (mCurrentTool != null)
        {
            mCurrentTool.SendAction (FarmVehicleAction.FarmBuildingActions.DEACTIVATE);
        }

        mCurrentTool = null;

        if (mCurrentField != null)
        {
            mCurrentField.aiControllers.Remove (this);
            mCurrentField = null;
        }

        // Restores top speed: 0.75 with attachments connected, full speed otherwise.
        if (mVehicle.connectedChildren.Count > 0)
        {
            mVehicle.topSpeedReduction = 0.75f;
        }
        else
        {
            mVehicle.topSpeedReduction = 1f;
        }

        mVehicle.toolsActivated = false;
        // Handbrake with no throttle so the vehicle halts once the assistant releases it.
        ControlFromInput(0f, 1f, 0f, 0f);

        if (hasJoint) 
        {
            VehicleJoint joint = GetComponent<VehicleJoint>();

            // Zero means no speeds were saved, so fixed defaults are applied instead.
            if (mInitialJointRotationSpeed != 0) 
            {
                joint.rotationSpeed = mInitialJointRotationSpeed;
                joint.steerReleaseSpeed = mInitialJointSteeringSpeed;
            }
            else
            {
                joint.rotationSpeed = 25f;
                joint.steerReleaseSpeed = 1.2f;
            }

        }

        // In multiplayer only the current vehicle on the local player's side broadcasts the off
        // event; single-player always does.
        if (GameController.getInstance ().muliplayerGame) {
            if (isCurrent && MgNetworkPlayer.GetInstance().isLocalPlayer)
            {
                RpcSendAiEvent(false);
            }
        } else
        {
            RpcSendAiEvent(false);
        }
       
        EventsManager.GetInstance ().DisableAi ();
        SetAssistantModelVisibility (mIsAiControlled);
    }

    public void SetPlayerInFPS(bool playerInFPS)
    {
        this.playerInFPS = playerInFPS;
    }

    /// <summary>
    /// Without forcing, the model shows only when the assistant is active and the player is not in
    /// first-person view; with forcing, it follows the AI flag alone.
    /// </summary>
    public void SetAssistantModelVisibility(bool AIActive, bool forcedVisible = false)
    {
        if (assistantModel != null){
            if (!forcedVisible) {
                if (AIActive && !playerInFPS) {
                    assistantModel.SetActive(true);
                } else if (AIActive && playerInFPS) {
                    assistantModel.SetActive(false);
                }else{
                    assistantModel.SetActive(false);
                }
            }else{
                if (AIActive)
                {
                    assistantModel.SetActive(true);
                }
                else
                {
                    assistantModel.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Advances the target in three states: a pending temporary waypoint first, then the saved
    /// original, and otherwise the navigator's next waypoint.
    /// </summary>
    private void GetAiVectors()
    {
        if (mAiNavigator != null)
        {
            // The return step sets mReturningToPosition so the following call restores the
            // original waypoint instead of asking the navigator.
            if (mTempWaypointInitialized)
            {
                mTempWaypointInitialized = false;
                mAiTargetOrientation = mReturnOrientation;
                mAiWaypoint = mReturnWaypoint;
                mReturningToPosition = true;
            }
            else if (mReturningToPosition)
            {
                mReturningToPosition = false;
                mAiTargetOrientation = mOriginalOrientation;
                mAiWaypoint = mOriginalWaypoint;
            }
            else
            {
                // A fresh navigator waypoint re-enables the one-time MediumObjects reaction.
                mAiNavigator.GetNextWaypoint(out mAiWaypoint, out mAiTargetOrientation);
                mPositionSkippedOnCollision = false;

                // Between rows or while reverting the tool is off and speed reduced to
                // mAiThrottleFactor; otherwise the tool works and topSpeedReduction keeps its
                // previous value.
                if (!mAiNavigator.ReachedRowsEnd || mAiNavigator.IsReverting)
                {
                    mCurrentTool.SendAction (FarmVehicleAction.FarmBuildingActions.DEACTIVATE);
                    mVehicle.topSpeedReduction = mAiThrottleFactor;
                }
                else
                {
                    mCurrentTool.SendAction (FarmVehicleAction.FarmBuildingActions.ACTIVATE);
                }
            }
        }
    }

    private bool mIsWaiting;
    private bool mBypassWaiting;

    /// <summary>
    /// True while another assistant or an obstacle forces this one to stand; read by other
    /// assistants during negotiation.
    /// </summary>
    public bool IsWaiting
    {
        get { return mIsWaiting; }
    }

    IEnumerator CheckCollisions()
    {
        while(true){

            // Example: at rest 2.5 m; at one third of maxSpeedForward 2.5 + 6 * (1 - e^-1), about
            // 6.3 m. Speed is the value AIControl last stored.
            float raycastDist = mMinRaycastDistance + (mMaxRaycastDistance - mMinRaycastDistance) * (1 - Mathf.Exp(-3 * speed / m_Car.maxSpeedForward));
            RaycastHit hit;

            if (rayCastOriginForward != null)
            {
                Vector3 forwardDir = rayCastOriginForward.forward;

                // Seven horizontal rays fanned at 0, ±15, ±30 and ±45 degrees; converting to 3D
                // with height 0 flattens them.
                Vector3[] raycastDirs = new Vector3[]
                {
                    forwardDir,
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 15.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -15.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 30.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -30.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 45.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -45.0f), 0)
                };



                // The flag ends true only if a ray hits an object whose root is not this vehicle,
                // because such a hit breaks the loop while misses and self-hits set it false.
                foreach (Vector3 raycastDir in raycastDirs)
                {
                    bool isHit = Physics.Raycast(rayCastOriginForward.position, raycastDir, out hit, raycastDist, raycastLayerMask);

                    if (isHit)
                    {
                        if (gameObject == hit.collider.transform.root.gameObject)
                        {
                            mFrontCollisionDetected = false;
                        }
                        else
                        {

                            mFrontCollisionDetected = true;

                            break;
                        }
                    }
                    else
                    { 
                        mFrontCollisionDetected = false;
                    }

                }
            }

            // Rear rays reach three quarters as far: 1.875 m at rest up to 6.375 m.
            raycastDist = (0.75f * mMinRaycastDistance) + ((0.75f * mMaxRaycastDistance) - (0.75f * mMinRaycastDistance)) * (1-Mathf.Exp(-3*speed/m_Car.maxSpeedForward));        

            if (rayCastOriginBackward != null)
            {
                // Backward direction is the rear origin's forward turned 180 degrees in the ground
                // plane.
                Vector3 forwardDir = VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(rayCastOriginBackward.forward), 180), 0);

                Vector3[] raycastDirs = new Vector3[]
                {
                    forwardDir,
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 15.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -15.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 30.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -30.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), 45.0f), 0),
                    VectorUtils.to3D(VectorUtils.Rotate(VectorUtils.xz(forwardDir), -45.0f), 0)
                };

                foreach (Vector3 raycastDir in raycastDirs)
                {
                    bool isHit = Physics.Raycast (rayCastOriginBackward.position, raycastDir, out hit, raycastDist, raycastLayerMask);

                    if (isHit)
                    {
                        // Hits on this vehicle or on its first connected child are ignored, so an
                        // attached implement does not count as an obstacle.
                        if (gameObject == hit.collider.transform.root.gameObject || mVehicle.connectedChildren[0].gameObject == hit.collider.transform.root.gameObject)
                        {
                            mBackCollisionDetected = false;
                        }
                        else
                        {
                            mBackCollisionDetected = true;
                            break;
                        }
                    }
                    else
                    {
                        mBackCollisionDetected = false;
                    }   
                }
            }

            //Assistant steering logic
            if (mCurrentField != null && !mVehicle.IsPhysicsSimplified) {
                // Right of way is negotiated only in normal physics, among assistants registered
                // on the same field.
                List<CarUserControl> ais = mCurrentField.aiControllers;
                bool wait = false;

                // Each nearby assistant may set this vehicle's collision flags and swap bypass
                // rights; wait records whether any of them required standing.
                for (int i = 0; i < ais.Count; ++i) {
                    if (ais [i] != null && ais [i] != this && Vector3.Distance (transform.position, ais [i].transform.position) < (mAssistantSearchDistance)) {
                        Vector2 forward2 = ais [i].forward;
                        if (mAiNavigator == null) {
                            break;
                        }
                        Vector2 myPos = VectorUtils.xz (referenceTransform.position);
                        Vector2 otherPos = VectorUtils.xz (ais [i].referenceTransform.position);
                        Vector2 forward1 = forward;

                        // Solves for where the other assistant's heading line crosses this
                        // vehicle's heading line; only parallel headings, which make the cross
                        // product zero, give an infinite or NaN lambda, and the distance test
                        // below then fails.
                        float rightSide = forward1.x * (otherPos.y - myPos.y) - forward1.y * (otherPos.x - myPos.x);
                        float lambda = rightSide / Vector3.Cross (VectorUtils.to3D (forward1, 0), VectorUtils.to3D (forward2, 0)).y;
                        Vector2 intersectionPoint = otherPos + lambda * forward2;

                        // Other assistant's position in this vehicle's frame, x along right and y
                        // along forward, using the pose AIControl last stored.
                        Vector2 localAssistantPos = VectorUtils.ToLocalCoordinates (otherPos, right, forward, pos);

                        // The headings must cross within 24 m of this vehicle for the pair to
                        // count as converging.
                        if (Vector2.Distance(intersectionPoint, myPos) < 1.5f * (mAssistantSearchDistance)) 
                        {
                            // Only an assistant ahead-left or behind-right is considered.
                            if ((localAssistantPos.x < 0 && localAssistantPos.y > 0) || (localAssistantPos.x > 0 && localAssistantPos.y < 0)) 
                            {
                                // Headings differing by more than 45 degrees, with the other not
                                // within 13 degrees of straight ahead, count as a conflict.
                                if (Vector2.Angle (ais [i].forward, forward) > 45f && Vector2.Angle(localAssistantPos, Vector2.up) > 13f) {
                                    // An assistant ahead blocks forward driving and one behind
                                    // blocks reversing, unless this vehicle currently holds bypass
                                    // rights.
                                    if (localAssistantPos.y > 0) {
                                        if (!mBypassWaiting) {
                                            mFrontCollisionDetected = true;
                                        }
                                        wait = true;
                                    } else {
                                        if (!mBypassWaiting) {
                                            mBackCollisionDetected = true;
                                        }
                                        wait = true;
                                    }


                                    // Tie-break: if the other already waits and this one has stood
                                    // longer, this one may pass and the other waits; otherwise,
                                    // when the other is not waiting or already passing, the other
                                    // gets the right to pass.
                                    if (ais [i].mIsWaiting && mStandingTimer > ais [i].mStandingTimer) {
                                        mBypassWaiting = true;
                                        ais [i].mIsWaiting = true;
                                        ais [i].mBypassWaiting = false;
                                    } else if (!ais [i].mIsWaiting || ais [i].mBypassWaiting) {
                                        mBypassWaiting = false;
                                        ais [i].mBypassWaiting = true;
                                    }
                                }    
                            }
                        }
                    }
                }

                // Recomputed every pass, though AIControl also sets it true whenever it brakes for
                // an obstacle.
                mIsWaiting = wait;

            }

            // Obstacle detection runs five times a second, while AIControl steps far more often.
            yield return new WaitForSeconds(0.2f);
        }
    }

    /// <summary>
    /// Pose written by AIControl each step and read by CheckCollisions and GoBackwardsTrailer.
    /// </summary>
    private Vector2 pos;
    private Vector2 forward;
    private Vector2 right;
    private float speed;
    private Vector2 velocity;
    private float trailerSteer;

    IEnumerator AIControl()
    {
        while (true)
        { 
            // A zero waypoint means the navigator has nothing more, so the route ends with a
            // notification.
            if (mAiWaypoint == Vector2.zero)
            {
                MGNotifications.GetInstance().SendNotification(MGNotifications.NotificationTypes.AI_FINISHED, null, null);
                StopAIControl ();
                break;
            }

            // Pose taken from the reference transform, which for jointed vehicles is whichever
            // section leads.
            pos = VectorUtils.xz (referenceTransform.position);
            forward = VectorUtils.xz (referenceTransform.forward).normalized;
            right = VectorUtils.xz (referenceTransform.right).normalized;

            if (!mVehicle.IsPhysicsSimplified) {
                // Waypoint in the vehicle's frame; steering starts as full left or right by its
                // side and is scaled later.
                Vector2 localWaypointPos = VectorUtils.ToLocalCoordinates (mAiWaypoint, right, forward, pos);
                float steer = localWaypointPos.x > 0 ? 1 : -1;

                float maxSpeed = m_Car.maxSpeedForward;
                velocity = VectorUtils.xz(mRigidbody.velocity);
                speed = velocity.magnitude;

                // Stores where the vehicle first dropped below 1 m/s, the base for stuck
                // detection.
                if (!mIsClinchDetectionInit && speed < mMinSpeed) {
                    mStopPos = pos;
                    mIsClinchDetectionInit = true;
                }

                // A temporary waypoint is left as soon as the direction it was meant to clear is
                // free again.
                if (mTempWaypointInitialized) {
                    if ((mClinchResolutionForward && !mFrontCollisionDetected)
                        || (!mClinchResolutionForward && !mBackCollisionDetected)) {
                        GetAiVectors ();
                    }
                }


                // The timer gains 0.01 per step while within 0.6 m of the stored position, so
                // about 250 steps flag the vehicle as stuck; moving further resets everything.
                if (mIsClinchDetectionInit) {
                    float stopPosDif = (pos - mStopPos).magnitude;

                    if (stopPosDif < mMinMotion) {
                        mStandingTimer += mAiTimeDelta;

                        if (mStandingTimer > mMaxStandingTime) {
                            mIsClinchDetected = true;
                            mIsCorrecting = true;
                            mIsClinchDetectionInit = false;
                            mStandingTimer = 0;
                            mClinchResolutionAttempts++;

                            // The fourth stuck detection in a row ends the assistant, or the
                            // seventh while waiting for another assistant.
                            if ((!mIsWaiting && mClinchResolutionAttempts > mClinchResolutionAttemptThreshold)
                                || (mIsWaiting && mClinchResolutionAttempts > 2 * mClinchResolutionAttemptThreshold)) {
                                MGNotifications.GetInstance().SendNotification(MGNotifications.NotificationTypes.AI_STUCK, null, null);

                                mClinchResolutionAttempts = 0;
                                StopAIControl ();
                                break;
                            }
                        }
                    } else {
                        mStandingTimer = 0;
                        mIsClinchDetected = false;
                        mIsClinchDetectionInit = false;
                        mClinchResolutionAttempts = 0;
                    }
                }

                // Sign of the cross product tells which way to turn towards the target heading.
                float crossProd = Vector3.Cross (VectorUtils.to3D (forward, 0), VectorUtils.to3D (mAiTargetOrientation, 0)).y;

                // Example: perpendicular to the target and at rest gives 1.2 + 3.8 = 5.0, while
                // aligned gives 1.2. The last factor falls below zero once speed exceeds
                // mAiThrottleFactor of top speed.
                float normalPrecision = mNormalPrecisionMin + (mNormalPrecisionMax - mNormalPrecisionMin) * (1 - Mathf.Abs (Vector2.Dot (forward, mAiTargetOrientation))) * (1 - (speed / m_Car.maxSpeedForward) / mAiThrottleFactor);
                float precision = mIsRepositioning ? mRepositionPrecision : normalPrecision;
                // Example with maxSpeedForward 10: at rest frontAngle is clamped to 120 and
                // backAngle to 60, covering every direction; at speed 5 they are 66 and 33,
                // leaving a gap.
                float frontAngle = Mathf.Clamp (mMaxFrontAngle * (maxSpeed - speed + mMinSteeringSpeed) / maxSpeed, 0.0f, mMaxFrontAngle);
                float backAngle = Mathf.Clamp (mMaxBackAngle * (maxSpeed - speed + mMinSteeringSpeed) / maxSpeed, 0.0f, mMaxBackAngle);
                float angle = Vector2.Angle (Vector2.up, localWaypointPos);
                float orientAngle = Vector2.Angle (forward, mAiTargetOrientation);

                // The continue skips the wait, so the simplified branch runs again at once.
                if (localWaypointPos.magnitude < mBypassPhysicsDistance && orientAngle < mBypassPhysicsAngle && !mIsBypassingPhysics) {
                    mIsBypassingPhysics = true;
                    mVehicle.SetPhysSimplified (true);
                    continue;
                }

                // Far branch: drive towards the waypoint; a stuck vehicle also takes this branch
                // to attempt correction.
                if (localWaypointPos.magnitude > precision || mIsClinchDetected) {
                    mIsRepositioning = false;
                    mIsRepositionInit = false;

                    if (mAiNavigator == null) {
                        StopAIControl ();
                        break;
                    }

                    bool orientCorCondition;

                    // Jointed vehicles judge orientation by the tool's heading rather than the
                    // front section's.
                    if (!hasJoint) 
                    {
                        orientCorCondition = (orientAngle > mCorrectionAngleTolerance && mAiNavigator.IsReverting && localWaypointPos.magnitude < 18.0f);
                    } 
                    else 
                    {
                        orientCorCondition = Vector2.Angle (VectorUtils.xz (mCurrentTool.transform.forward), mAiTargetOrientation) > mCorrectionAngleTolerance && mAiNavigator.IsReverting && localWaypointPos.magnitude < 18.0f;
                    }

                    float corAngle;

                    // For either layout corAngle ends as 90 minus the deviation from the nearer of
                    // straight ahead or behind: 0 when the waypoint is directly sideways, 90 when
                    // in line; for example a waypoint 30 degrees off the nose gives 60.
                    if (!hasJoint) 
                    {
                    if(angle > 90f)
                    {
                        corAngle = 180f - angle;
                    }
                    else
                    {
                        corAngle = angle;
                    }

                        corAngle = Mathf.Abs(90f - angle);
                    } 
                    else 
                    {
                        Vector2 locPos = VectorUtils.ToLocalCoordinates (mAiWaypoint, VectorUtils.xz (jointSteerBack.right), VectorUtils.xz (jointSteerBack.forward), VectorUtils.xz (jointSteerBack.position));
                        corAngle = Vector2.Angle (Vector2.up, locPos);

                        if (corAngle > 90f) {
                            corAngle = 180f - corAngle;
                        }
                        corAngle = Mathf.Abs(90f - corAngle);

                    }

                    // Correction starts when the waypoint is nearly sideways between 1 and 1.5
                    // times normalPrecision, when orientation needs fixing, or when it is within
                    // normalPrecision and under 63 degrees from sideways.
                    if ((localWaypointPos.magnitude > normalPrecision && corAngle < mPerpToleranceIn && localWaypointPos.magnitude < 1.5f * normalPrecision)
                        || (orientCorCondition || (localWaypointPos.magnitude < normalPrecision && corAngle < (1.4f * mPerpToleranceIn)))) {
                        if (!mIsCorrecting) {
                            mIsCorrecting = true;
                            mIsCorrectionInit = false;
                            mIsCorrectingOrientation = orientCorCondition;
                        }
                    }

                    // Correction ends once the waypoint is more than 65 degrees from sideways and
                    // orientation is acceptable; a stuck vehicle still within precision keeps
                    // correcting with steering inverted.
                    if (mIsCorrecting) {
                        if (!hasJoint) {
                            orientCorCondition = (Vector2.Angle(forward, mAiTargetOrientation) < mCorrectionAngleTolerance || localWaypointPos.magnitude > 18.0f);
                        } 
                        else 
                        {
                            orientCorCondition = (Vector2.Angle (VectorUtils.xz (jointSteerFront.forward), mAiTargetOrientation) < mCorrectionAngleTolerance || localWaypointPos.magnitude > 18.0f);
                        }

                        if (corAngle > mPerpToleranceOut && (orientCorCondition || !mIsCorrectingOrientation)) {
                            if (!mIsClinchDetected) {
                                mIsCorrecting = false;
                            } 
                            else if (localWaypointPos.magnitude > precision) 
                            {
                                mIsCorrecting = false;
                            }
                            else 
                            {
                                steer *= -1f;
                            }
                        } 
                        else 
                        {
                            steer *= -1f;
                        }

                        // Steering eases towards the target by at most 0.08 per step.
                        mSteer = Mathf.MoveTowards (mSteer, steer, mSteerChangeSpeed * mAiTimeDelta);


                        if (mAiNavigator == null) {
                            StopAIControl ();
                            break;
                        }

                        // Direction is fixed once per manoeuvre: backwards when the waypoint is
                        // behind or orientation must be fixed while reverting, forwards otherwise.
                        if (!mIsCorrectionInit) {
                            if (!hasJoint) {
                                orientCorCondition = (orientAngle > mCorrectionAngleTolerance && mAiNavigator.IsReverting);
                            } 
                            else
                            {
                                orientCorCondition = Vector2.Angle (VectorUtils.xz (transform.forward), mAiTargetOrientation) > mCorrectionAngleTolerance && mAiNavigator.IsReverting;
                            }

                            if (localWaypointPos.y < 0 || orientCorCondition) 
                            {
                                mIsCorrectingForward = false;
                            } 
                            else 
                            {
                                mIsCorrectingForward = true;
                            }

                            mIsCorrectionInit = true;
                        }

                        // When the chosen direction is blocked and the vehicle moves, it brakes
                        // and marks itself waiting; at exactly zero speed no input is sent and the
                        // controller keeps its last values.
                        if (mIsCorrectingForward) {
                            if (!mFrontCollisionDetected && !mIsInCollision) {
                                ControlFromInput (mSteer, 0, 1, 0);
                                if (hasJoint)
                                {
                                    referenceTransform = jointSteerFront;
                                }
                            } else if (speed > 0.0f) {
                                mIsWaiting = true;
                                ControlFromInput (mSteer, 1, 0, 0);
                            }
                        } else if (mCurrentTool.isTrailer) {
                            GoBackwardsTrailer ();
                        } else {
                            if (!mBackCollisionDetected && !mIsInCollision) 
                            {
                                ControlFromInput (mSteer, 0, 0, 1);
                                if (hasJoint)
                                {
                                    referenceTransform = jointSteerBack;
                                }
                            } 
                            else if (speed > 0.0f) 
                            {
                                mIsWaiting = true;
                                ControlFromInput (mSteer, 1, 0, 0);
                            }
                        }
                    } else if (angle < frontAngle) {
                        // Waypoint inside the forward cone: drive forwards unless blocked.
                        if (!mFrontCollisionDetected && !mIsInCollision) 
                        {
                            
                            if (mAiNavigator == null) 
                            {
                                StopAIControl ();
                                break;
                            }

                            if (!mAiNavigator.ReachedRowsEnd) {
                                // Steering scaled by angle: at frontAngle / 7 about 0.63 of full
                                // lock, and at half of frontAngle about 0.97.
                                steer *= 1 - Mathf.Exp(-mSteeringFactor * angle / frontAngle);
                            }
                            else {
                                // At a row end the waypoint is measured across the working
                                // direction; beyond 0.35 m sideways the vehicle steers to cancel
                                // that offset, for example 1 m gives about 0.63 of full lock.
                                Vector2 fieldCoordWaypoint = VectorUtils.ToLocalCoordinates(mAiWaypoint, VectorUtils.Rotate(-mAiNavigator.WorkingDirection, 90), -mAiNavigator.WorkingDirection, pos);

                                if (Mathf.Abs(fieldCoordWaypoint.x) > 0.35f) 
                                {
                                    if (!hasJoint)
                                    {
                                        steer = -Mathf.Sign(fieldCoordWaypoint.x);
                                        steer *= 1 - Mathf.Exp(-Mathf.Abs(fieldCoordWaypoint.x));
                                    }
                                    else
                                    {
                                        steer *= 1 - Mathf.Exp(-mSteeringFactor * angle / frontAngle);

                                        // Jointed vehicles are slid sideways by 0.05 m per step
                                        // instead, and anchors are reset to the snapshot
                                        // afterwards.
                                        transform.position += VectorUtils.to3D(VectorUtils.Rotate(mAiNavigator.WorkingDirection, 90) * Mathf.Sign(-fieldCoordWaypoint.x), 0) * 5 * mAiTimeDelta;

                                        for (int i = 0; i < mToolConnectorPositions.Length; i++)
{
                                            Transform anchor = mVehicle.toolConnections[i].dynamicAnchor;
                                            anchor.localPosition = mToolConnectorPositions[i];
                                            anchor.localEulerAngles = mToolConnectorEulers[i];
                                        }
                                    }
                                }
                                else
                                {
                                    steer *= 1 - Mathf.Exp(-mSteeringFactor * angle / frontAngle);
                                }

                                
                            }

                            mSteer = Mathf.MoveTowards (mSteer, steer, mSteerChangeSpeed * mAiTimeDelta);
                            ControlFromInput (mSteer, 0, 1, 0);

                            if (hasJoint)
                            {
                                referenceTransform = jointSteerFront;
                            }
                        } 
                        else if (speed > 0.0f) 
                        {
                            mIsWaiting = true;
                            ControlFromInput (mSteer, 1, 0, 0);
                        } 
                    } 
                    else 
                    {
                        // Outside the forward cone the angle is taken from straight behind for the
                        // reverse cone.
                        angle = Vector2.Angle (Vector2.down, localWaypointPos);

                        if (angle < backAngle) 
                        {
                            angle = Vector2.Angle (Vector2.down, localWaypointPos);
                            // Reverse steering is scaled against 180 minus frontAngle rather than
                            // backAngle.
                            steer *= 1 - Mathf.Exp (-mSteeringFactor * angle / (180 - frontAngle));

                            mSteer = Mathf.MoveTowards (mSteer, steer, mSteerChangeSpeed * mAiTimeDelta);

                            if (mCurrentTool.isTrailer) {
                                GoBackwardsTrailer ();
                            } else {
                                if (!mBackCollisionDetected && !mIsInCollision) {
                                    ControlFromInput (mSteer, 0, 0, 1);
                                    if (hasJoint)
                                    {
                                        referenceTransform = jointSteerBack;
                                    }
                                } else if (speed > 0.0f) {
                                    mIsWaiting = true;
                                    ControlFromInput (mSteer, 1, 0, 0);
                                }
                            }
                        }
                        else 
                        {
                            // Outside both cones the vehicle brakes; as it slows both cones widen
                            // until one covers the waypoint.
                            ControlFromInput (mSteer, 1, 0, 0);
                        }
                    }
                } 
                else
                {
                    // Same switch as before the far branch, repeated for the near branch.
                    if (localWaypointPos.magnitude < mBypassPhysicsDistance && orientAngle < mBypassPhysicsAngle && !mIsBypassingPhysics) {
                        mIsBypassingPhysics = true;
                        mVehicle.SetPhysSimplified (true);
                        continue;
                    }

                    // A stuck vehicle near its waypoint enters a fresh correction on the next
                    // step.
                    if (mIsClinchDetected) {
                        mIsCorrecting = true;
                        mIsCorrectionInit = false;
                        mIsClinchDetected = false;
                    }

                    float angleTolerance = mAngleTolerance;

                    if (mAiNavigator.IsPerpPrecisionRelaxed) {

                    }

                    // Heading error above tolerance near the waypoint starts repositioning.
                    if (orientAngle > angleTolerance) {
                        if (!mIsRepositioning) {
                            // Widens the threshold so the far branch does not take over while the
                            // vehicle turns on the spot.
                            mRepositionPrecision = Mathf.Max (5f, normalPrecision + 1f);
                            mIsRepositioning = true;
                        }

                        // Direction chosen once: forwards if the waypoint lies inside the forward
                        // cone.
                        if (!mIsRepositionInit) {
                            angle = Vector2.Angle (Vector2.up, localWaypointPos);
                            mRepositionForward = angle < frontAngle;
                            mIsRepositionInit = true;
                        }

                        // Turns towards the target heading; unless stuck, the lock grows with the
                        // cross product as 1 - exp(-7 * |cross|).
                        steer = crossProd > 0 ? 1 : -1;

                        if (!mIsClinchDetected) 
                        {
                            steer *= 1 - Mathf.Exp (-mSteeringFactor * Mathf.Abs (crossProd));
                        }

                        if (mRepositionForward) 
                        {
                            if (!mFrontCollisionDetected && !mIsInCollision) 
                            {
                                mSteer = Mathf.MoveTowards (mSteer, steer, mSteerChangeSpeed * mAiTimeDelta);
                                ControlFromInput (mSteer, 0, 1, 0);
                                if (hasJoint)
                                {
                                    referenceTransform = jointSteerFront;
                                }
                            } 
                            else if (speed > 0.0f) 
                            {
                                mIsWaiting = true;
                                ControlFromInput (mSteer, 1, 0, 0);
                            } 
                        } 
                        else 
                        {
                            // Reversing needs the opposite steering to turn the same way.
                            steer *= -1;
                            mSteer = Mathf.MoveTowards (mSteer, steer, mSteerChangeSpeed * mAiTimeDelta);

                            if (mCurrentTool.isTrailer) {
                                GoBackwardsTrailer ();
                            } else {
                                if (!mBackCollisionDetected && !mIsInCollision) {
                                    ControlFromInput (mSteer, 0, 0, 1);
                                    if (hasJoint)
                                    {
                                        referenceTransform = jointSteerBack;
                                    }
                                } else if (speed > 0.0f) {
                                    mIsWaiting = true;
                                    ControlFromInput (mSteer, 1, 0, 0);
                                } 
                            }
                        }
                    } 
                    else 
                    {
                        float precPerp = mFinalPrecisionPerpendicular;
                        float precPar = mFinalPrecisionParallel;

                        // Relaxed lateral precision widens the box to 12.75 by 4.5 m; relaxed
                        // longitudinal precision only makes the second value 2.25 m.
                        if (mAiNavigator.IsPerpPrecisionRelaxed) 
                        {
                            precPerp *= 15;
                            precPar *= 3;
                        } 
                        else if (mAiNavigator.IsParPrecisionRelaxed) 
                        {
                            precPar *= 1.5f;
                        }

                        if (mAiNavigator == null) 
                        {
                            StopAIControl ();
                            break;
                        }

                        // Nearly parallel to the working direction, the lateral limit grows by
                        // half.
                        if (Mathf.Abs(Vector2.Dot(forward, mAiNavigator.WorkingDirection)) > .998f) 
                        {
                            precPerp *= 1.5f;
                        }

                        // Inside the box the waypoint is reached; otherwise repositioning is
                        // cleared so the next step re-evaluates from scratch.
                        if (Mathf.Abs (localWaypointPos.x) < precPerp && Mathf.Abs (localWaypointPos.y) < precPar) 
                        {
                            GetAiVectors ();
                        } 
                        else 
                        {
                            mIsRepositioning = false;
                            mIsRepositionInit = false;
                        }
                    }
                }
            } 
            else 
            {
                // Simplified physics: the vehicle is moved directly by its transform, with the
                // joint straightened.
                if (hasJoint)
                {
                    GetComponent<VehicleJoint>().steerRotation = 0.0f;
                }
                Vector2 posDif = mAiWaypoint - pos;
                float angle = Vector2.Angle (forward, mAiTargetOrientation);
                float crossProd = Vector3.Cross (VectorUtils.to3D (forward, 0), VectorUtils.to3D(mAiTargetOrientation, 0)).y;

                // Direct moves disturb the connector anchors, so they are reset each step.
                for (int i = 0; i < mToolConnectorPositions.Length; i++)
                { 
                    Transform anchor = mVehicle.toolConnections[i].dynamicAnchor;
                    anchor.localPosition = mToolConnectorPositions[i];
                    anchor.localEulerAngles = mToolConnectorEulers[i];
                }

                // Turns the trailer by the signed angle between its heading and the vehicle's, so
                // it faces the same way.
                if (mCurrentTool != null && mCurrentTool.isTrailer) 
                {
                    Vector2 forw = VectorUtils.xz(mCurrentTool.transform.forward);
                    float theta = Vector2.Angle(forw, forward);
                    float sign = Mathf.Sign(Vector3.Cross(VectorUtils.to3D(forw, 0), VectorUtils.to3D(forward, 0)).y);
                    Vector3 rot = mCurrentTool.transform.localEulerAngles;
                    rot.y += sign * theta;
                    mCurrentTool.transform.localEulerAngles = rot;
                }

                // Both directions must be clear; until the heading is within 1 degree and the
                // position within 0.1 m, the vehicle keeps moving.
                if ((angle > 1 || posDif.magnitude > 0.1f) && !mFrontCollisionDetected && !mBackCollisionDetected)
                {
                    if (angle > 1)
                    {
                        // Rotates 0.4 degrees per step towards the target heading.
                        transform.eulerAngles += new Vector3(0, Mathf.Sign(crossProd) * mSimplifiedMaxRotationSpeed * mAiTimeDelta, 0);
                    }

                    if (posDif.magnitude > 0.1f)
                    {
                        // Moves 0.055 m per step straight at the waypoint, checking the side it
                        // moves towards.
                        Vector2 trans = mSimplifiedSpeed * posDif.normalized * mAiTimeDelta;

                        if (Vector2.Dot(trans, forward) > 0)
                        {
                            if (!mFrontCollisionDetected)
                            {
                                transform.position += VectorUtils.to3D(trans, 0);
                            }
                        }
                        else
                        {
                            if (!mBackCollisionDetected)
                            {
                                transform.position += VectorUtils.to3D(trans, 0);
                            }
                        }
                    }
                }
                else
                {
                    // Simplified mode is left only if this coroutine entered it; then the next
                    // waypoint is fetched.
                    if (mIsBypassingPhysics) {
                        mIsBypassingPhysics = false;
                        mVehicle.SetPhysSimplified (false);
                    }
                    GetAiVectors();
                }
            }

            // Waits 0.01 s between steps; the continue statements above skip this wait.
            yield return new WaitForSeconds (mAiTimeDelta);
        }
    }

    private void GoBackwardsTrailer()
    {
        Vector2 secondForward;

        // Trailer angle is measured against the vehicle, or against its rear section when jointed.
        if (!hasJoint) 
        {
            secondForward = forward;
        } 
        else 
        {
            secondForward = VectorUtils.xz (jointSteerBack.forward);
        }

        Vector2 trailerForward = VectorUtils.xz (mCurrentTool.transform.forward);
        float trailerAngle = Vector2.Angle (trailerForward, secondForward);

        float trailerAngleTolerance = 8f;

        // Within 8 degrees the trailer is snapped in line and the vehicle reverses.
        if (trailerAngle < trailerAngleTolerance)
        {
            float rotationSign = Mathf.Sign (Vector3.Cross (VectorUtils.to3D(trailerForward, 0), VectorUtils.to3D(secondForward, 0)).y);

            Vector3 rot = mCurrentTool.transform.localEulerAngles;
            rot.y += rotationSign * trailerAngle;
            mCurrentTool.transform.localEulerAngles = rot;

            if (!mBackCollisionDetected && !mIsInCollision) 
            {
                // While still rolling forward above 0.1 the reverse input brakes with straight
                // wheels; otherwise it reverses with the current steering.
                if (speed > 0.1f && Vector2.Dot(forward, velocity) > 0f)
                {
                    ControlFromInput(0, 0, 0, 1);
                }
                else
                {
                    ControlFromInput (mSteer, 0, 0, 1);
                }
            }
            else if (speed > 0.0f)
            {
                ControlFromInput (0, 1, 0, 0);
            }
        }
        else
        {
            // Beyond 8 degrees the vehicle drives forward, steering by the negative cross product
            // so the trailer swings back in line.
            float steer = -Vector3.Cross (VectorUtils.to3D(trailerForward, 0), VectorUtils.to3D(secondForward, 0)).y;
            mSteer = Mathf.MoveTowards (trailerSteer, steer, mSteerChangeSpeed * mAiTimeDelta);

            if (!mFrontCollisionDetected && !mIsInCollision) {
                ControlFromInput (steer, 0, 1, 0);
            } 
        }
    }

    /// <summary>
    /// Use this method to send power inputs to VehicleController
    /// </summary>
    [Command]
    public void CmdSetInput(float steerInput, float handbrakeInput, float brakeInput, float throttleInput)
    {
        // Server side of the input relay; forwards the four values unchanged to all clients.
        RpcSetInput(steerInput, handbrakeInput, brakeInput, throttleInput);
    }

    /// <summary>
    /// Applies relayed input on each client.
    /// </summary>
    [ClientRpc]
    public void RpcSetInput(float steerInput, float handbrakeInput, float brakeInput, float throttleInput)
    {
        // In multiplayer the local player object ignores the relay.
        if (GameController.getInstance().muliplayerGame && isLocalPlayer)
            return;
        
        SetInput(steerInput, handbrakeInput, brakeInput, throttleInput);
    }

    /// <summary>
    /// Writes the controller's networked inputs.
    /// </summary>
    public void SetInput(float steerInput, float handbrakeInput, float brakeInput, float throttleInput)
    {
        m_Car.NetworksteerInput = steerInput;
        m_Car.NetworkhandbrakeInput = handbrakeInput;
        m_Car.NetworkbrakeInput = brakeInput;
        // An empty tank cancels throttle while steering and braking still apply.
        if (mVehicle != null && mVehicle.currentFuel <= 0)
        {
            throttleInput = 0;
        }
        m_Car.NetworkthrottleInput = throttleInput;
    }


    /// <summary>
    /// Returns the replicated assistant flag.
    /// </summary>
    public bool GetIsAiControlled(){
        return mIsAiControlled;
    }

    /// <summary>
    /// Returns the smoothed steering value, which only the assistant code updates.
    /// </summary>
    public float GetSteeringValue()
    {
        return mSteer;
    }
}
