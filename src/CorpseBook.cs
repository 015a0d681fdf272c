using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Keeps fallen bodies for a while instead of removing them at once. Each body
/// is recorded with the time it fell and handed back for hiding once
/// <see cref="KeepSeconds"/> have passed, or all at once through <see cref="All"/>.
/// </summary>
internal sealed class CorpseBook<T> where T : class

{
	internal const float KeepSeconds = 15f;

	private readonly List<(T Body, float Died)> _bodies = new();

	internal int Count => _bodies.Count;

	internal void Add(T body, float now) => _bodies.Add((body, now));

	internal void Due(float now, Action<T> hide)
	{
		// Walks backwards so RemoveAt never shifts an entry not yet visited.
		for (var i = _bodies.Count - 1; i >= 0; i--)
		{
			// A body exactly KeepSeconds old is due; younger ones stay.
			if (now - _bodies[i].Died < KeepSeconds) continue;
			hide(_bodies[i].Body);
			_bodies.RemoveAt(i);
		}
	}

	internal void All(Action<T> hide)
	{
		foreach (var (body, _) in _bodies) hide(body);
		_bodies.Clear();
	}
}
