using UnityEngine;

/// <summary>
/// Save outcomes; members take implicit values 0 to 4, so order matters.
/// </summary>
public enum SaveDataResult
{
    SavedNew,       // 新規
    Overwritten,    // 上書き
    OverwriteLocked,// 上書き不可
    OverwriteQuery, // 確認
    None
}
