/*
 * MonoBehaviour whose Start and Update have empty bodies, so it does nothing.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class LimitsPanel : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
    }

}
