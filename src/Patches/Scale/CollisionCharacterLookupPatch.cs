/*
 * Harmony prefix that takes over CharacterMovement.StandOnPlayer(Collision) and decides whether
 * the character stands on a crouching player. Collision and its members are found by type name and
 * reached through two IL-emitted delegates that take object. One delegate tests whether the
 * collision has a rigidbody, and the other maps its collider to a Character through
 * CharacterRagdoll.TryGetCharacterFromCollider. Initialize checks the target, the ragdoll collider
 * map and related members, then builds these delegates and a field accessor. Prefix falls back to
 * the original while any of them is missing, and Reset clears them.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PeakSafeOptimizer.Patches.Scale;

internal static class CollisionCharacterLookupPatch
{
    private const string CollisionTypeName = "UnityEngine.Collision";
    private const string ColliderTypeName = "UnityEngine.Collider";
    private const string RigidbodyTypeName = "UnityEngine.Rigidbody";
    private const string CapsuleColliderTypeName = "UnityEngine.CapsuleCollider";

    /// <summary>
    /// All three are assigned together at the end of Initialize, and Prefix needs every one of
    /// them.
    /// </summary>
    private static AccessTools.FieldRef<CharacterMovement, Character>? _character;
    private static Func<object, bool>? _hasRigidbody;
    private static Func<object, Character>? _tryGetCharacter;

    internal static void Initialize()
    {
        // The resolved StandOnPlayer method is kept so its parameter type can be read below.
        var standOnPlayer = ResolveAndValidateTarget();
        var characterField = ScaleValidation.RequireInstanceField(
            typeof(CharacterMovement), "character", typeof(Character));
        ScaleValidation.RequireInstanceField(typeof(Character), "data", typeof(CharacterData));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "sincePalJump", typeof(float));
        ScaleValidation.RequireInstanceField(typeof(CharacterData), "isCrouching", typeof(bool));
        ScaleValidation.RequireInstanceField(
            typeof(CharacterData), "sinceStandOnPlayer", typeof(float));
        ScaleValidation.RequireInstanceField(
            typeof(CharacterData), "lastStoodOnPlayer", typeof(Character));

        // The first parameter's type comes from the resolved target and must be named
        // UnityEngine.Collision before its properties are read.
        var collisionType = standOnPlayer.GetParameters()[0].ParameterType;
        if (!string.Equals(collisionType.FullName, CollisionTypeName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "CharacterMovement.StandOnPlayer collision type mismatch");
        }

        var colliderProperty = ScaleValidation.RequireInstancePropertyByTypeName(
            collisionType, "collider", ColliderTypeName);
        var rigidbodyProperty = ScaleValidation.RequireInstancePropertyByTypeName(
            collisionType, "rigidbody", RigidbodyTypeName);
        var colliderType = colliderProperty.PropertyType;
        // Builds Dictionary<Collider, Character> from the resolved collider type, so the map
        // field's type can be compared exactly.
        var mapType = typeof(System.Collections.Generic.Dictionary<,>)
            .MakeGenericType(colliderType, typeof(Character));
        // The lookup must take a Collider and a Character by reference and return bool, which
        // matches the call the emitted IL makes.
        var tryGetCharacter = ScaleValidation.RequireStaticMethod(
            typeof(CharacterRagdoll),
            "TryGetCharacterFromCollider",
            typeof(bool),
            new[] { colliderType, typeof(Character).MakeByRefType() },
            requirePublic: false);
        ScaleValidation.RequireStaticField(
            typeof(CharacterRagdoll), "COLLIDERS_TO_CHARACTERS", mapType);
        ScaleValidation.RequireInstanceField(
            typeof(CharacterRagdoll), "partList", typeof(System.Collections.Generic.List<Bodypart>));
        ScaleValidation.RequireInstanceField(
            typeof(CharacterRagdoll), "character", typeof(Character));
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterRagdoll), "Start", typeof(void), Type.EmptyTypes);
        ScaleValidation.RequireInstanceMethod(
            typeof(CharacterRagdoll), "RegisterBodypartColliders", typeof(void), Type.EmptyTypes);
        ScaleValidation.RequireInstanceField(
            typeof(Bodypart), "colliders", typeof(System.Collections.Generic.List<RigCreatorCollider>));
        var rigCreatorCol = ScaleValidation.RequireInstanceMethodByTypeNames(
            typeof(RigCreatorCollider), "Col", CapsuleColliderTypeName);
        // The emitted lookup passes a collider to TryGetCharacterFromCollider, so the return type
        // of Col must be a Collider or a subtype of it.
        if (!colliderType.IsAssignableFrom(rigCreatorCol.ReturnType))
        {
            throw new InvalidOperationException("RigCreatorCollider.Col is not a Collider");
        }

        var characterAccessor = AccessTools.FieldRefAccess<CharacterMovement, Character>(characterField);
        // Getters are fetched including non-public ones, and a null getter is rejected inside the
        // emit methods.
        var hasRigidbody = EmitHasRigidbody(collisionType, rigidbodyProperty.GetGetMethod(true)!);
        var tryGetCharacterFunc = EmitCharacterLookup(
            collisionType,
            colliderProperty.GetGetMethod(true)!,
            tryGetCharacter!);
        // The fields are set only after all three exist, so Prefix never sees a partial set from
        // this call.
        if (characterAccessor is null || hasRigidbody is null || tryGetCharacterFunc is null)
        {
            throw new InvalidOperationException("CollisionCharacterLookup accessor creation failed");
        }

        _character = characterAccessor;
        _hasRigidbody = hasRigidbody;
        _tryGetCharacter = tryGetCharacterFunc;
    }

    internal static MethodInfo ResolveAndValidateTarget() => ScaleValidation.RequireInstanceMethodByTypeNames(
        typeof(CharacterMovement),
        "StandOnPlayer",
        typeof(bool).FullName!,
        CollisionTypeName);

    internal static void Reset()
    {
        _character = null;
        _hasRigidbody = null;
        _tryGetCharacter = null;
    }

    /// <summary>
    /// Returning false skips the original and hands __result back as its return value. Returning
    /// true runs the original unchanged.
    /// </summary>
    internal static bool Prefix(CharacterMovement __instance, object collision, ref bool __result)
    {
        // Copied once, so the checks and the calls use the same delegates.
        var characterAccessor = _character;
        var hasRigidbody = _hasRigidbody;
        var tryGetCharacter = _tryGetCharacter;
        if (characterAccessor is null || hasRigidbody is null || tryGetCharacter is null)
        {
            return true;
        }

        var character = characterAccessor(__instance);
        if (character == null || character.data == null || collision is null)
        {
            return true;
        }

        var characterData = character.data;
        // Example: if the pal jump was 0.3 seconds ago, or the character is crouching, the answer
        // is false without looking at the collision.
        if (characterData.sincePalJump < 0.5f || characterData.isCrouching)
        {
            __result = false;
            return false;
        }

        // A collision without a rigidbody, including a destroyed one, answers false.
        if (!hasRigidbody(collision))
        {
            __result = false;
            return false;
        }

        var otherCharacter = tryGetCharacter(collision);
        if (otherCharacter == null || otherCharacter.data == null)
        {
            // When no Character is found, the original decides.
            return true;
        }

        // Standing on yourself, or on a player who isn't crouching, answers false.
        if (otherCharacter == character || otherCharacter.data.isCrouching == false)
        {
            __result = false;
            return false;
        }

        // Only a successful match resets sinceStandOnPlayer and records who was stood on.
        characterData.sinceStandOnPlayer = 0f;
        characterData.lastStoodOnPlayer = otherCharacter;
        __result = true;
        return false;
    }

    /// <summary>
    /// Emits a delegate equal to ((Collision)obj).rigidbody != null under Unity's overloaded
    /// inequality, so a destroyed rigidbody counts as absent.
    /// </summary>
    private static Func<object, bool>? EmitHasRigidbody(Type collisionType, MethodInfo rigidbodyGetter)
    {
        if (rigidbodyGetter is null || rigidbodyGetter.IsStatic)
        {
            throw new MissingMethodException(CollisionTypeName, "get_rigidbody");
        }

        // skipVisibility lets the method call non-public members, and the method is attached to
        // this assembly's module.
        var method = new DynamicMethod(
            "PSO_CollisionHasRigidbody",
            typeof(bool),
            new[] { typeof(object) },
            typeof(CollisionCharacterLookupPatch).Module,
            skipVisibility: true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // Castclass checks the argument against the resolved Collision type and throws
        // InvalidCastException for any other object.
        il.Emit(OpCodes.Castclass, collisionType);
        il.Emit(OpCodes.Callvirt, rigidbodyGetter);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Call, ResolveUnityObjectInequality());
        il.Emit(OpCodes.Ret);
        return (Func<object, bool>)method.CreateDelegate(typeof(Func<object, bool>));
    }

    /// <summary>
    /// Emits a delegate that returns the Character owning the collision's collider. It returns null
    /// when the collider is null or destroyed, or when the lookup fails.
    /// </summary>
    private static Func<object, Character>? EmitCharacterLookup(
        Type collisionType,
        MethodInfo colliderGetter,
        MethodInfo tryGetCharacter)
    {
        if (colliderGetter is null || colliderGetter.IsStatic)
        {
            throw new MissingMethodException(CollisionTypeName, "get_collider");
        }

        var method = new DynamicMethod(
            "PSO_CollisionCharacterLookup",
            typeof(Character),
            new[] { typeof(object) },
            typeof(CollisionCharacterLookupPatch).Module,
            skipVisibility: true);
        var il = method.GetILGenerator();
        var characterLocal = il.DeclareLocal(typeof(Character));
        var foundLabel = il.DefineLabel();
        var noColliderLabel = il.DefineLabel();

        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, collisionType);
        il.Emit(OpCodes.Callvirt, colliderGetter);
        // The collider is duplicated: the null test consumes one copy, and the other stays on the
        // stack as the lookup's first argument.
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Call, ResolveUnityObjectInequality());
        il.Emit(OpCodes.Brfalse_S, noColliderLabel);
        // Passes the local's address as the by-ref Character argument.
        il.Emit(OpCodes.Ldloca_S, characterLocal);
        il.Emit(OpCodes.Call, tryGetCharacter);
        il.Emit(OpCodes.Brtrue_S, foundLabel);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Ret);

        // The null test branches here with the duplicated collider still on the stack, so it is
        // popped before null is returned.
        il.MarkLabel(noColliderLabel);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Ret);

        il.MarkLabel(foundLabel);
        il.Emit(OpCodes.Ldloc, characterLocal);
        il.Emit(OpCodes.Ret);

        return (Func<object, Character>)method.CreateDelegate(typeof(Func<object, Character>));
    }

    /// <summary>
    /// Looks up Unity's public static Object != Object operator and requires it to return bool. It
    /// runs once for each emitted delegate.
    /// </summary>
    private static MethodInfo ResolveUnityObjectInequality()
    {
        var method = typeof(UnityEngine.Object).GetMethod(
            "op_Inequality",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Object) },
            null);
        if (method is null || method.ReturnType != typeof(bool))
        {
            throw new MissingMethodException("UnityEngine.Object", "op_Inequality");
        }

        return method;
    }
}
