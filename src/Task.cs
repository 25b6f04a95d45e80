/*
 * One-shot timer: Update adds each delta, and once the total reaches delay the callback runs once
 * and is cleared.
 */
using System;
using UnityEngine;

public class Task {
	Action callback;
	float delay;
	float count;

	public Task (Action callback, float delay) {
		this.callback = callback;
		this.delay = delay;
		this.count = 0;
	}

	public bool IsDone() {
		return count >= delay;
	}

	public void Update(float delta) {
		// With delay 1 and deltas of 0.4, the callback fires on the third call (count 1.2).
		if (count < delay) {
			count += delta;
			if (count >= delay) {
				if (callback != null) {
					callback();
				}
				callback = null;
			}
		}
	}
}
