using System.Linq;

namespace ZalvaVex
{
    /// <summary>보기 작품 "별빛 정원" — 회차 넷(3화는 rev 셋), 자료 묶음마다 문서. (--make-sample)</summary>
    internal static class Sample
    {
        static string Body(string title, params string[] paragraphs)
        {
            return title + "\n\n" + string.Join("\n\n", paragraphs.Select(p => " " + p));
        }

        /// <summary>folder가 작품 폴더가 된다. 글은 Work·Doc로 만들어 rev와 work.json이 제 모양으로 남는다.</summary>
        public static void Make(string folder)
        {
            Work w = Work.Create(folder, "별빛 정원", 5500);
            Node part = w.AddFolder(w.Manuscript, "1부 봄비");

            w.AddDoc(part, Body("1화 비 오는 골목",
                "비가 그친 아침이었다. 하린은 우산을 접고 골목 끝에 섰다.",
                "젖은 돌바닥 위로 가로등 불빛이 아직 남아 있었다. 밤새 켜져 있던 불이었다.",
                "\"또 늦었네.\" 꽃집 주인이 셔터를 올리며 웃었다. 하린은 고개만 꾸벅 숙였다.",
                "정원으로 가는 길은 언제나 이 골목에서 시작되었다."), -1, true);

            w.AddDoc(part, Body("2화 낡은 열쇠",
                "할머니가 남긴 상자에는 열쇠 하나와 편지 한 장이 들어 있었다.",
                "편지에는 단 한 줄이 적혀 있었다. '별이 떨어지는 밤, 정원의 문을 열어라.'",
                "하린은 열쇠를 손바닥에 올려 보았다. 생각보다 무거웠다.",
                "창밖에서 누군가 이름을 부르는 소리가 들렸다. 도윤이었다."), -1, true);

            string[] third =
            {
                "정원 문 앞에서 도윤은 한참을 서 있었다. 문고리에는 녹이 슬어 있었다.",
                "\"열쇠는 가져왔어?\" 그가 물었다. 하린은 주머니 속 열쇠를 만지작거렸다.",
                "문이 열리자 찬 바람이 먼저 빠져나왔다. 그 뒤로 흙냄새와 오래된 꽃냄새가 따라왔다.",
                "안쪽은 생각보다 넓었다. 담장 너머로 보이던 것보다 두 배는 되어 보였다.",
                "돌길 양쪽으로 이름 모를 풀이 무릎까지 자라 있었다.",
                "\"여기 정말 할머니 정원이야?\" 도윤의 목소리가 조금 떨렸다.",
                "하린은 대답하지 않았다. 대신 돌길을 따라 한 걸음씩 걸어 들어갔다.",
                "길 끝에는 작은 연못이 있었다. 물 위에 별 같은 것이 떠 있었다.",
                "아침인데도 별은 꺼지지 않았다. 오히려 두 사람이 다가갈수록 더 밝아졌다.",
                "\"만지지 마.\" 도윤이 말했지만, 하린의 손은 이미 물에 닿아 있었다.",
                "차가운 물이 손목까지 감겼다. 그 순간 연못 바닥에서 무언가가 반짝였다.",
                "또 하나의 열쇠였다. 처음 것보다 작고, 끝이 별 모양으로 깎여 있었다.",
                "하린은 두 열쇠를 나란히 들어 보았다. 무늬가 꼭 맞물렸다.",
                "\"다음 문이 있다는 거네.\" 도윤이 중얼거렸다.",
                "멀리서 종이 울렸다. 정원 어디에도 종탑은 보이지 않았다."
            };
            Doc d3 = w.AddDoc(part, Body("3화 우산을 접는 법", third.Take(8).ToArray()), -1, true);
            d3.Seal();
            d3.BeginEdit();
            d3.Save(Body("3화 우산을 접는 법", third.Take(12).ToArray()), "초고2");
            d3.Seal();
            d3.BeginEdit();
            d3.Save(Body("3화 우산을 접는 법", third.Where((p, i) => i != 4).ToArray()), "퇴고1");
            d3.Seal();

            w.AddDoc(w.Manuscript, Body("4화 종소리",
                "종소리는 세 번 울리고 멎었다.",
                "하린은 별 모양 열쇠를 목걸이에 꿰어 걸었다."), -1, false);

            w.AddDoc(w.Group("설정"), "세계관\n\n- 정원은 별이 떨어지는 밤에만 바깥과 이어진다.\n- 열쇠는 둘. 큰 것은 문, 작은 것은 연못.", -1, true);
            w.AddDoc(w.Group("인물"), "하린 (주인공)\n\n- 열일곱, 꽃집 골목 끝 집에 산다.\n- 말수가 적고 먼저 손이 나간다.\n- 할머니의 정원을 물려받았다.", -1, true);
            w.AddDoc(w.Group("인물"), "도윤\n\n- 하린의 옆집 친구.\n- 겁이 많지만 끝까지 따라온다.", -1, true);
            w.AddDoc(w.Group("복선"), "종탑 없는 종소리\n\n- 3화에서 처음 울린다. 2부에서 정체를 밝힌다.", -1, true);
            w.AddDoc(w.Group("메모"), "연재 계획\n\n- 1부 12화, 주 3회.\n- 회차마다 5,500자 안팎.", -1, false);
            w.SaveJson();
        }
    }
}
