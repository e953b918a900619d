// 네트워크 테스트는 고정 포트(자동 탐색 UDP 등)와 데이터 폴더를 함께 쓴다 — 한 번에 하나씩 돌린다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
